// Stand-in for the screenconnect module's CLI: see ../module-cli.js.
require('../module-cli.js');
