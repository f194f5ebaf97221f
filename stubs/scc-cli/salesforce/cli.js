// Stand-in for the salesforce module's CLI: see ../module-cli.js.
require('../module-cli.js');
