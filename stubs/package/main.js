// Stand-in for the extension's main.js (the Illustrator extension is another program, not rebuilt here).
