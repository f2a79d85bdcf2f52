// Stand-in for the extension's CSInterface.js (the Illustrator extension is another program, not rebuilt here).
