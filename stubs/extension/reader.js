console.log('reader.js');
