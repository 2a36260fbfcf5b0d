// Stand-in for the editor's template preprocessor: node Preprocess.js locals.inputPath='…' locals.outputPath='…'
// locals.minifyOutput=true|false NAME='…' NAME=true|false NAME=number …
// Writes the input file to outputPath with each {{{ NAME }}} replaced by its value.
const fs = require('fs');

const values = {};
for (const argument of process.argv.slice(2)) {
  const at = argument.indexOf('=');
  const text = argument.slice(at + 1);
  values[argument.slice(0, at)] = text.startsWith("'")
    ? text.slice(1, -1).replace(/\\x([0-9a-f]{2})|\\u([0-9a-f]{4})/g, (match, byte, unit) => String.fromCharCode(parseInt(byte || unit, 16)))
    : text === 'true' || (text !== 'false' && Number(text));
}

let output = fs.readFileSync(values['locals.inputPath'], 'utf8')
  .replace(/\{\{\{\s*([\w.]+)\s*\}\}\}/g, (match, name) => name in values ? String(values[name]) : match);
if (values['locals.minifyOutput'])
  output = output.split('\n').map(line => line.trimStart()).filter(line => line.trim() !== '').join('\n') + '\n';
fs.writeFileSync(values['locals.outputPath'], output);
