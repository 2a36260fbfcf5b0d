// Stand-in for the editor's symbol demangler: node Demangle.js MAP.json
// Rewrites the JSON map, each name that c++filt (binutils) demangles replaced by the demangled form.
const fs = require('fs');
const { execFileSync } = require('child_process');

const mapFile = process.argv[2];
const map = JSON.parse(fs.readFileSync(mapFile, 'utf8'));
const names = Object.values(map);
const demangled = names.length ? execFileSync('c++filt', { input: names.join('\n') + '\n' }).toString().split('\n') : [];
Object.keys(map).forEach((key, index) => { map[key] = demangled[index]; });
fs.writeFileSync(mapFile, JSON.stringify(map, null, 1));
