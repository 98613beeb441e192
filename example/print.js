// Prints the receipt in the JSON file named on the command line through Printer.Invoke, as a
// Node.js program does with edge-js, and prints what Invoke returns.
const fs = require('fs');
const path = require('path');
const edge = require('edge-js');

const invoke = edge.func({
  assemblyFile: path.join(__dirname, '../src/bin/Debug/net48/NativePrinterLibrary.exe'),
  typeName: 'NativePrinterLibrary.Printer',
  methodName: 'Invoke'
});

const receipt = JSON.parse(fs.readFileSync(process.argv[2], 'utf8'));
invoke(receipt, (error, result) => {
  if (error) {
    console.error(error);
    process.exitCode = 1;
  } else {
    console.log(result);
  }
});
