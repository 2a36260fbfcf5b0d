// Stand-in: the placeholder that the framework assembler replaces with the project's .jspre plugins.
"USER_JSPRE_PLACEHOLDER";
