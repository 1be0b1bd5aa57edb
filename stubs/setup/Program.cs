// Stand-in for the product's setup program (the file the updater downloads and runs silently).
// It installs nothing: it appends the arguments it was given as one line to the file named by
// EVRILIO_SETUP_RECORD (else setup_args.txt in the temp folder) and exits 0.
var record = Environment.GetEnvironmentVariable("EVRILIO_SETUP_RECORD");

if (string.IsNullOrEmpty(record))
    record = Path.Combine(Path.GetTempPath(), "setup_args.txt");

File.AppendAllText(record, string.Join(" ", args) + Environment.NewLine);
return 0;
