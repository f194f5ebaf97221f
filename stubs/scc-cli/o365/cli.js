// Stand-in for the o365 module's CLI: see ../module-cli.js.
require('../module-cli.js');
