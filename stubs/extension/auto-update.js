console.log('auto-update.js');
