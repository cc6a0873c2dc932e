// Test helper: writes a copy of an Office package (.docx, .xlsx) encrypted with a password, as an
// office program saves one. Usage: node protect.js SOURCE TARGET PASSWORD
const fs = require('fs');
const officeCrypto = require('officecrypto-tool');

const [source, target, password] = process.argv.slice(2);
Promise.resolve(officeCrypto.encrypt(fs.readFileSync(source), { password }))
  .then(encrypted => fs.writeFileSync(target, encrypted));
