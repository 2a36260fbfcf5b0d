mergeInto(LibraryManager.library, {
  Hello: function () { console.log("Hello from a .jslib plugin"); }
});
