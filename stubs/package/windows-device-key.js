// Stand-in for the extension's windows-device-key.js (the Illustrator extension is another program, not rebuilt here).
