/* Stand-in for Windows kernel32's AttachConsole (SelfTest), for Mono off Windows: there is no
   parent console to attach to, so it answers false and output stays on standard output. */
int AttachConsole(int pid) { (void)pid; return 0; }
