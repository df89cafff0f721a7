// Stand-in for the VentaSmart setup program: copied into the update folder under an installer's
// name, it records that name and the arguments it was started with in installer-runs.txt in its
// working folder, and installs nothing.
File.AppendAllText("installer-runs.txt",
    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Path.GetFileName(typeof(Program).Assembly.Location)} {string.Join(" ", args)}{Environment.NewLine}");
