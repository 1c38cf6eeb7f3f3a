/* Stand-in for the one Windows kernel32.dll call the launcher makes, SetErrorMode, for running
   under Mono off Windows. App.config maps kernel32.dll here. Like the Windows call, it keeps the
   mode it is given and returns the previous one; there are no error dialogs to suppress here. */
static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
