// Stand-in: an engine pre-js file linked into every build.
