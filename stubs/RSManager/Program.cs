// Stand-in for RS Manager, the app that the installer carries; the real app is another program.
// It only keeps running until it is closed or killed, so the installer can extract, launch and close it.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
