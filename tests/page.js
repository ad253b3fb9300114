// Checks the page's own rules in Debian's chromium: each ASTM D2270 branch and the language switch.
const { chromium } = require("playwright-core");
(async () => {
  const browser = await chromium.launch({ executablePath: "/usr/bin/chromium" });
  const page = await browser.newPage();
  await page.goto("file://" + process.argv[2] + "/index.html");
  let low;
  const vi = (kv40, kv100) => page.evaluate(([a, b]) => {
    const form = document.forms[0];
    form.kv40.value = a;
    form.kv100.value = b;
    form.requestSubmit();
    return form.querySelector("output").value;
  }, [kv40, kv100]);
  const checks = {
    "procedure A": await vi("73.30", "8.86") === "92",
    "procedure B": await vi("22.83", "5.05") === "156",
    "KV100 above 70": await vi("4000", "80") === "53",
    "KV100 below 2 refused": (low = await vi("10", "1.9")) === "The viscosity index is not defined for KV100 below 2 mm²/s.",
    "empty field not submitted": await vi("", "8") === low,
    "language": !await page.click("#language") && !await page.click("option[value=de]") && await page.textContent("output") === "Für KV100 unter 2 mm²/s ist der Viskositätsindex nicht definiert." &&
      await page.textContent("h1") === "Viskositätsindex (ASTM D2270)"
  };
  for (const name in checks) console.log((checks[name] ? "ok " : "FAILED ") + name);
  await browser.close();
})();
