require('../module-cli.js');
