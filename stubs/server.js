// Stand-in for the Node.js app that the TelbeLio service supervises: an HTTP server on PORT
// that answers every request with WEBHOOK, so a run shows what the service handed over.
require('http').createServer((req, res) => res.end(process.env.WEBHOOK)).listen(process.env.PORT);
