// Stand-in for the bundled app, which is not part of this repository: prints the arguments it was
// given and the launcher's variables as one JSON line; the service (`service ...`) has no console,
// so it writes that line to service.log in its working folder.
const fs = require('fs');
const args = process.argv.slice(2);
if (args.length === 0) {
  console.error('usage: saplink COMMAND [ARGS...]');
  process.exit(2);
}
const line = JSON.stringify({
  arguments: args,
  SAPLINK_WINDOWS_LAUNCHER: process.env.SAPLINK_WINDOWS_LAUNCHER,
  SAPLINK_STARTUP_ID: process.env.SAPLINK_STARTUP_ID,
});
if (args[0] === 'service') fs.writeFileSync('service.log', line + '\n');
else console.log(line);
