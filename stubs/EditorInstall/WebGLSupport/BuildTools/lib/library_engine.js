// Stand-in: an engine JavaScript library linked into every build.
