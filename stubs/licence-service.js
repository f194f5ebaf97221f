// Stand-in for the Ralremex licence service, on 127.0.0.1 at the port given on the command line
// (modules.json's LicenceService points at it). It always refuses: an enrolment is never
// approved, check-in and downloads are refused with a reason, and an empty key is rejected.
const http = require('http');
http.createServer((request, response) => {
  const answer = (status, body) => { response.writeHead(status, { 'Content-Type': 'application/json' }); response.end(JSON.stringify(body)); };
  const key = (request.headers.authorization || '').replace(/^Bearer\s*/, '');
  if (!key) return answer(400, { error: 'Enter your company licence key.' });
  if (request.method === 'POST' && request.url === '/enrol') return answer(200, { status: 'pending' });
  if (request.method === 'POST' && request.url === '/checkin') return answer(403, { error: 'This computer is not approved yet: ask your licence owner to approve it.' });
  answer(403, { error: 'Downloads are available only to approved computers.' });
}).listen(Number(process.argv[2] || 8750), '127.0.0.1', () => console.log('Licence service stand-in listening.'));
