console.log('workbench.js');
