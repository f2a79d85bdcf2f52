// Stand-in for the extension's geometry-bridge.js (the Illustrator extension is another program, not rebuilt here).
