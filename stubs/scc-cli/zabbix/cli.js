// Stand-in for the zabbix module's CLI: see ../module-cli.js.
require('../module-cli.js');
