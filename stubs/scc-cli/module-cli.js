// Stand-in for a Ralremex module CLI (scc-cli/<module>/cli.js requires this file). It never
// reaches a SaaS tenant: login records a session in ~/.scc-cli, "status" probes it, and "mcp"
// serves a read-only and a write tool over stdio on the module's notes.
const fs = require('fs'), os = require('os'), path = require('path'), readline = require('readline');
const dir = path.dirname(require.main.filename), name = path.basename(dir);
const settingsFile = path.join(dir, '..', 'ralremex-settings.json');
const settings = fs.existsSync(settingsFile) ? JSON.parse(fs.readFileSync(settingsFile, 'utf8')) : {};
const home = path.join(os.homedir(), '.scc-cli'), sessionFile = path.join(home, name + '-session.json');
const notesFile = path.join(home, name + '-notes.json');
const read = (file, empty) => fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : empty;
const [command, ...rest] = process.argv.slice(2);

if (command === 'login') {
  const customer = rest.includes('--customer') ? rest[rest.indexOf('--customer') + 1] : undefined;
  fs.mkdirSync(home, { recursive: true });
  fs.writeFileSync(sessionFile, JSON.stringify({ module: name, tenant: settings[name + '.baseUrl'] || customer || null, at: new Date().toISOString() }));
  console.log(`Logged in to ${name}.`);
} else if (command === 'status') {
  if (!fs.existsSync(sessionFile)) { console.log("Not logged in. Run 'node cli.js login' first."); process.exit(1); }
  console.log(JSON.stringify(read(sessionFile)));
} else if (command === 'mcp') {
  const tools = [
    { name: 'list_notes', description: `List the ${name} notes.`, inputSchema: { type: 'object', properties: {} }, annotations: { readOnlyHint: true } },
    { name: 'add_note', description: `Add a ${name} note.`, inputSchema: { type: 'object', properties: { text: { type: 'string' } }, required: ['text'] }, annotations: { readOnlyHint: false } },
  ];
  const call = ({ name: tool, arguments: args }) => {
    const notes = read(notesFile, []);
    if (tool === 'add_note') { notes.push(String(args.text)); fs.mkdirSync(home, { recursive: true }); fs.writeFileSync(notesFile, JSON.stringify(notes)); }
    else if (tool !== 'list_notes') throw new Error(`Unknown tool: ${tool}`);
    return { content: [{ type: 'text', text: JSON.stringify(notes) }] };
  };
  readline.createInterface({ input: process.stdin }).on('line', line => {
    const { id, method, params } = JSON.parse(line);
    if (id === undefined) return;
    const reply = answer => console.log(JSON.stringify({ jsonrpc: '2.0', id, ...answer }));
    try {
      if (method === 'initialize') reply({ result: { protocolVersion: params.protocolVersion, capabilities: { tools: {} }, serverInfo: { name, version: '1.0' } } });
      else if (method === 'tools/list') reply({ result: { tools } });
      else if (method === 'tools/call') reply({ result: call(params) });
      else reply({ error: { code: -32601, message: `Method not found: ${method}` } });
    } catch (e) { reply({ error: { code: -32000, message: e.message } }); }
  });
} else {
  console.error('Usage: node cli.js login|status|mcp'); process.exit(2);
}
