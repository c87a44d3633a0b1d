/*
 * Sends one local file as a print job to an LPD queue, returning 2 for too few arguments, 1 for
 * any failure while sending and 0 on success.
 */
using System;
using System.IO;

// Prints a file on an LPD queue: LprPrint <server> <queue> <file> [<port>]
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: LprPrint <server> <queue> <file> [<port>]");
    return 2;
}

var fileName = Path.GetFileName(args[2]);
var port = args.Length > 3 ? int.Parse(args[3]) : 515;

try
{
    using (var jobData = new FileStream(args[2], FileMode.Open, FileAccess.Read))
    {
        // The file's base name, without its directory, fills both name arguments.
        await new LprSender.LprSender(args[0], port).Send(Environment.UserName, args[1], fileName, fileName, jobData).ConfigureAwait(false);
    }

    Console.WriteLine($"Sent [{fileName}] to queue [{args[1]}] on [{args[0]}:{port}].");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
