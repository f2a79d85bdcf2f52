// Stand-in for the extension's workflow.js (the Illustrator extension is another program, not rebuilt here).
