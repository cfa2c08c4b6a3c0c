console.log('update-guard.js');
