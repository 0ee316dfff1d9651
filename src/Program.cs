/*
 * Reads the command-line options into an input path, output path, update rate, chip selection and
 * verbose flag, checking each as it goes. It then passes them to MbmToMidiConverter, which runs
 * the conversion. The exit code is 0 on success or explicit help. It is 1 for no arguments, a bad
 * or missing option value, an unknown option, no input, a missing input file, or any exception
 * during conversion. Options are read left to right, so a repeated option keeps its last value.
 */
namespace Mbm2Midi;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || args.Contains("--help") || args.Contains("-h") || args.Contains("/?"))
        {
            PrintUsage();
            // Help asked for explicitly exits with 0; running with no arguments prints the same
            // text but exits with 1.
            return args.Length == 0 ? 1 : 0;
        }

        string? inputPath = null;
        string? outputPath = null;
        int updateHz = 60;
        string chipSelection = "stereo";
        bool verbose = false;

        // An option that takes a value consumes the next argument through ++i, so that value is
        // never read as an option or as the input path.
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];

            switch (arg)
            {
                case "-o" or "--output":
                    if (i + 1 >= args.Length) { Console.Error.WriteLine("Missing value for --output"); return 1; }
                    outputPath = args[++i];
                    break;

                case "--hz":
                    if (i + 1 >= args.Length) { Console.Error.WriteLine("Missing value for --hz"); return 1; }
                    // Only 50 and 60 pass; a non-number or any other rate exits with 1.
                    if (!int.TryParse(args[++i], out updateHz) || (updateHz != 50 && updateHz != 60))
                    {
                        Console.Error.WriteLine("--hz must be 50 or 60");
                        return 1;
                    }
                    break;

                case "--chip-mode":
                    if (i + 1 >= args.Length) { Console.Error.WriteLine("Missing value for --chip-mode"); return 1; }
                    // Lowercases the value and maps the old names: audio to msx-audio, music to
                    // msx-music, both or auto to stereo. Unmapped values pass through unchanged,
                    // so the new names such as "msx-audio" are also accepted here, and anything
                    // else fails the check below.
                    string modeValue = args[++i].ToLowerInvariant();
                    chipSelection = modeValue switch
                    {
                        "audio" => "msx-audio",
                        "music" => "msx-music",
                        "both" => "stereo",
                        "auto" => "stereo",
                        _ => modeValue
                    };
                    if (chipSelection != "msx-audio" && chipSelection != "msx-music" && chipSelection != "stereo")
                    {
                        Console.Error.WriteLine("--chip-mode must be audio, music, both, or auto");
                        return 1;
                    }
                    break;

                case "--chip":
                    if (i + 1 >= args.Length) { Console.Error.WriteLine("Missing value for --chip"); return 1; }
                    // Lowercasing lets "MSX-Audio" pass the check. Because --chip and --chip-mode
                    // set the same variable, whichever comes last wins.
                    chipSelection = args[++i].ToLowerInvariant();
                    if (chipSelection != "msx-audio" && chipSelection != "msx-music" && chipSelection != "stereo")
                    {
                        Console.Error.WriteLine("--chip must be msx-audio, msx-music, or stereo");
                        return 1;
                    }
                    break;

                case "-v" or "--verbose":
                    verbose = true;
                    break;

                default:
                    // Any unmatched argument starting with "-" is rejected, so an input path
                    // cannot begin with a dash.
                    if (arg.StartsWith("-"))
                    {
                        Console.Error.WriteLine($"Unknown option: {arg}");
                        return 1;
                    }
                    // A later bare argument replaces an earlier one, so only the last is used as
                    // input.
                    inputPath = arg;
                    break;
            }
        }

        if (string.IsNullOrEmpty(inputPath))
        {
            Console.Error.WriteLine("No input file specified.");
            return 1;
        }

        if (!File.Exists(inputPath))
        {
            Console.Error.WriteLine($"File not found: {inputPath}");
            return 1;
        }

        if (string.IsNullOrEmpty(outputPath))
        {
            // Keeps the input's directory and swaps its extension, e.g. song.mbm becomes song.mid.
            outputPath = Path.ChangeExtension(inputPath, ".mid");
        }

        try
        {
            var converter = new MbmToMidiConverter
            {
                InputPath = inputPath,
                OutputPath = outputPath,
                UpdateHz = updateHz,
                ChipSelection = chipSelection,
                Verbose = verbose
            };

            converter.Convert();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            if (verbose)
                Console.Error.WriteLine(ex.StackTrace);
            return 1;
        }
    }

    static void PrintUsage()
    {
        Console.WriteLine("mbm2midi - Convert MoonBlaster 1.4 MBM files to Standard MIDI");
        Console.WriteLine();
        Console.WriteLine("Usage: mbm2midi <input.mbm> [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  -o, --output <file>     Output MIDI file (default: input with .mid extension)");
        Console.WriteLine("  --hz <50|60>            Playback rate (default: 60)");
        Console.WriteLine("  --chip <mode>           Chips to include: msx-audio, msx-music, stereo (default: stereo)");
        Console.WriteLine("  --chip-mode <mode>      Deprecated. Use --chip instead (audio, music, both, auto)");
        Console.WriteLine("  -v, --verbose           Show detailed conversion info");
        Console.WriteLine("  -h, --help, /?          Show this help");
    }
}
