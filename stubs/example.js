// A short runtime program: shows the window, logs each argument, steps the progress bar and
// exits when the launcher sends "#@closing".
console.log('#@form');
process.argv.slice(2).forEach((arg) => console.log('#@log|' + arg));
let step = 0;
const timer = setInterval(() => {
  step += 25;
  console.log('#@progress|' + step);
  if (step >= 100) clearInterval(timer);
}, 500);
process.stdin.on('data', (data) => {
  if (String(data).includes('#@closing')) process.exit(0);
});
