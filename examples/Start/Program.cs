// Does the framework's part: opens the reference module on a MockSession (the stand-in device) with
// the options given as key=value arguments, initialises it, says what state it reached, closes it.
using System;
using System.Linq;
using Agilent.ModularInstruments.M9300;
using Keysight.ModularInstruments.Common.IO;

var options = args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "true");
var session = new MockSession();
var module = new ReferenceModule(null, "Reference", 0, session, session, options);
module.Initialize();
Console.WriteLine($"Locked: {module.Locked}");
Console.WriteLine($"Reference: {(module.UseExternalReference ? "external" : "internal")}, {module.RefFrequency / 1e6} MHz");
Console.WriteLine($"100 MHz outputs on: {string.Join(", ", module.OutputPorts.Where(p => p.OutputEnabled).Select(p => p.Name))}");
Console.WriteLine($"10 MHz output: {(module.Out10MHzEnable ? "on" : "off")}, back-plane 100 MHz: {(module.Out100MhzBpEnable ? "on" : "off")}");
module.Close();
