/*
 * Chooses how the executable runs from its first argument: with none it runs as a Windows service;
 * with a switch it installs or uninstalls the service, hosts it in the console, or signs an XML
 * file in place. Every console branch waits for Enter before exiting, so a launched window stays
 * open to show results or errors.
 */
namespace Allabex.RemoteMessaging.Tools.Crypto
{
    using System;
    using System.Diagnostics;
    using System.Configuration.Install;
    using System.IO;
    using System.Text;

    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Assumes the executable file is named after the process; the install and
                // uninstall branches combine this name with the base directory to locate the
                // assembly whose installers they run.
                var executableName = Process.GetCurrentProcess().ProcessName + ".exe";
                // Matching is case-insensitive, so /I and /Install work too; each switch also has
                // a one-letter short form.
                switch (args[0].ToLower())
                {
                    case "/i":
                    case "/install":
                        try
                        {
                            // запускаем консоль для установки WCF-сервиса CryptoService
                            Console.WriteLine(string.Format("Installing \"{0}\"...", CryptoService.SERVICE_NAME));
                            // InstallHelper runs the installers marked with RunInstaller in the
                            // given assembly, here CryptoServiceInstaller; any failure is printed
                            // in red by the catch below.
                            ManagedInstallerClass.InstallHelper(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, executableName) });
                            Console.WriteLine("Install completed.");
                        }
                        catch (Exception e)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(e); Console.ResetColor();
                        }
                        finally
                        {
                            Console.WriteLine();
                            Console.WriteLine("Press [Enter] to exit...");
                            Console.ReadLine();
                        }
                        break;

                    case "/u":
                    case "/uninstall":
                        try
                        {
                            // запускаем консоль для удаления WCF-сервиса CryptoService
                            Console.WriteLine(string.Format("Uninstalling \"{0}\"...", CryptoService.SERVICE_NAME));
                            // The leading /u tells InstallHelper to uninstall with the same
                            // installers instead of installing.
                            ManagedInstallerClass.InstallHelper(new[] { "/u", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, executableName) });
                            Console.WriteLine("Uninstall completed.");
                        }
                        catch (Exception e)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(e); Console.ResetColor();
                        }
                        finally
                        {
                            Console.WriteLine();
                            Console.WriteLine("Press [Enter] to exit...");
                            Console.ReadLine();
                        }
                        break;
                    case "/c":
                    case "/console":
                        // запускаем консоль для тестирования работы WCF-сервиса CryptoService
                        CryptoService.RunConsole();
                        break;
                    case "/s":
                    case "/sign":
                        try
                        {
                            // подписываем сообщение СМЭВ из файла
                            if (args.Length < 3) throw new InvalidOperationException("Недостаточно параметров.");
                            var certNumber = args[1];
                            // Relative paths resolve against the executable's directory, not the
                            // working directory; an absolute path is kept as is by Path.Combine.
                            var fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[2]);
                            var text = File.ReadAllText(fileName, Encoding.UTF8);
                            // Uses the defaults of SignSmevMessage: local machine certificate
                            // store, WINCRYPTO and СМЭВ2.
                            text = CryptoService.SignSmevMessage(certNumber, text);
                            // Overwrites the input file with the signed XML; if signing throws,
                            // the file is left unchanged because this line is never reached.
                            File.WriteAllText(fileName,  text);
                        }
                        catch (Exception e)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(e); Console.ResetColor();
                        }
                        finally
                        {
                            Console.WriteLine();
                            Console.WriteLine("Press [Enter] to exit...");
                            Console.ReadLine();
                        }
                        break;
                    default:
                        Console.WriteLine(executableName + " [/[i]nstall] [/[u]ninstall] [/[c]onsole] [/[s]ign certnumber filepath]");
                        Console.ReadLine();
                        break;
                }
            }
            else
            {
                // запускаем WCF-сервис CryptoService
                CryptoService.RunDaemon();
            }
        }
    }
}
