// Stand-in for the extension's customer-client.js (the Illustrator extension is another program, not rebuilt here).
