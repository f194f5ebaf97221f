// Stand-in for the itglue module's CLI: see ../module-cli.js.
require('../module-cli.js');
