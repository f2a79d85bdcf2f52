// Stand-in for the extension's flip-staged.jsx (the Illustrator extension is another program, not rebuilt here).
