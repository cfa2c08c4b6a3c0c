console.log('background.js');
