console.log('collector.js');
