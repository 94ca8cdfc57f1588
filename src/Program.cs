/*
 * Scores files for malicious behaviour with two external tools, capa and YARA, kept in a work
 * folder under the user's documents. Main reads or creates a config of thresholds and file
 * patterns, downloads and unpacks the tools and a YARA rule set when they are missing, then passes
 * one file to Scan or a folder tree to Loop. Scan runs the tools through PowerShell, adds their
 * counts to the shared totale, prints a verdict against warn and dang, and resets totale for the
 * next file. Most errors are printed to standard error and end only the call that raised them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace lanrolio
{
	class Program
	{
		/// <summary>
		/// Work folder holding the config, the downloaded archives, the extracted tools and every
		/// .yar rule that Scan applies.
		/// </summary>
		readonly static string perc = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\lanrolio";
		readonly static string aCapo = "\r\n";
		static ulong dang = 10, warn = 5;
		readonly static char[] equ = { '=' };
		/// <summary>
		/// Score of the file being scanned; it is shared by every tool run for one file, and Scan
		/// sets it back to 0 after printing the verdict.
		/// </summary>
		static ulong totale = 0;
		readonly static TextWriter prnt = Console.Out;
		readonly static TextWriter err = Console.Error;
		/// <summary>
		/// Base URL put in front of the release page paths and of the relative download links
		/// scraped from those pages.
		/// </summary>
		readonly static string git = Environment.GetEnvironmentVariable("LANROLIO_GITHUB") ?? "https://github.com";

		/// <summary>
		/// Search patterns from the extensions= config line; stays null when that line is absent,
		/// and Loop then fails on its first foreach.
		/// </summary>
		static string[] exts;
		static void Loop(string cartella = "")
		{
			try
			{
				//enter folder
				string fold = cartella;
				// An empty argument means the whole user profile.
				if (fold.Equals(string.Empty)) { fold = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\"; }
				// A file matching more than one pattern is scanned once per pattern.
				foreach (string e in exts)
				{
					//search all inside this folder
					foreach (string file in Directory.GetFiles(fold, e, SearchOption.TopDirectoryOnly))
					{
						Scan(file);
					}
				}
				//each subfolder on its own, so one that denies access stops only itself
				foreach (string sub in Directory.GetDirectories(fold)) { Loop(sub); }
				//end of work
				fold = string.Empty;
			}
			catch (Exception er) { err.WriteLine("[E] " + er.Message); }
		}

		//single-quoted PowerShell literal
		static string Quote(string testo)
		{
			// Doubling each quote keeps paths intact inside PowerShell, so it's becomes 'it''s'.
			return "'" + testo.Replace("'", "''") + "'";
		}

		static void Scan(string percorso)
		{
			try
			{
				// count holds one tool's result, while the verdict uses totale; with warn 50 and
				// dang 100, a score of 50 is SAFE, 75 SUSPECTED and 100 MALWARE FOUND.
				ulong count = 0;
				using (Process ps = new Process())
				{
					//v = verbouse
					ps.StartInfo.FileName = "powershell.exe";
					// capa's verbose output goes through findstr, and Measure-Object counts the
					// lines containing 0x, so PowerShell prints a single number.
					ps.StartInfo.Arguments = "(& " + Quote(perc + @"\capa") + " " + Quote(percorso) + " -v 2> $null | findstr \"0x\" | Measure-Object -Line).Lines";
					ps.StartInfo.RedirectStandardOutput = true;
					ps.StartInfo.UseShellExecute = false;
					ps.StartInfo.RedirectStandardError = false;
					ps.Start();
					while (!ps.StandardOutput.EndOfStream)
					{
						//number of lines with match
						if (ulong.TryParse(ps.StandardOutput.ReadToEnd(), out count)) { totale += count; }
					}
					count = 0;
					// Every .yar file under the work folder is run on its own, including those
					// unpacked from the rules archive; the same Process is restarted with new
					// arguments.
					foreach (string rule in Directory.GetFiles(perc, "*.yar", SearchOption.AllDirectories))
					{
						//n = number of matches
						ps.StartInfo.Arguments = "& " + Quote(perc + @"\yara32.exe") + " -c " + Quote(rule) + " " + Quote(percorso) + " 2> $null";
						// yara -c prints the number of matches for this one rule.
						ps.Start();
						//number of malicious behavior found
						if (ulong.TryParse(ps.StandardOutput.ReadToEnd(), out count)) { totale += count; }
						count = 0;
					}
				}
				//check risk
				if (totale > warn && totale < dang) { prnt.WriteLine("[W] SOSPECTED!" + aCapo + "RANK = " + totale.ToString() + " > " + warn.ToString() + aCapo); }
				else if (totale >= dang) { prnt.WriteLine("[!] MALWARE FOUND!" + aCapo + "RANK = " + totale.ToString() + " > " + dang.ToString() + aCapo); }
				else { prnt.WriteLine("[OK] SAFE!" + aCapo + "RANK = " + totale.ToString() + " < " + warn.ToString() + aCapo); }
				//reset counter
				totale = 0;
			}
			catch (Exception er) { err.WriteLine("[E] " + er.Message); }
		}

		static bool Scarica(string url)
		{
			try
			{
				using (WebClient wc = new WebClient())
				{
					//html
					foreach (string riga in wc.DownloadString(url).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
					{
						//capa download link
						if (riga.Contains("releases/download/"))
						{
							//href link
							foreach (string h in riga.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
							{
								// Splitting a token such as
								// href="/x/releases/download/y/tool-windows.zip" on '=' yields
								// href and the quoted path, and only the path passes the check
								// below.
								if (h.Contains("href"))
								{
									//link
									foreach (string eq in h.Split(equ, StringSplitOptions.RemoveEmptyEntries))
									{
										//Windows
										if (eq.Contains("/download/") && eq.Contains("windows"))
										{
											// The scraped link is relative, so the quotes are
											// stripped and the base URL is put in front.
											err.WriteLine("downloading " + git + eq.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' }));
											wc.DownloadFile(git + eq.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' }), perc + @"\capa.zip");
											// Returns on the first match, so the win32 search
											// below runs only when no link on the page contains
											// windows.
											return true;
										}
									}
								}
							}
						}
					}
					//yara exe
					foreach (string riga in wc.DownloadString(url).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
					{
						//yara download link
						if (riga.Contains("releases/download/"))
						{
							//href link
							foreach (string h in riga.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
							{
								if (h.Contains("href"))
								{
									//link
									foreach (string eq in h.Split(equ, StringSplitOptions.RemoveEmptyEntries))
									{
										//Windows
										if (eq.Contains("/download/") && eq.Contains("win32"))
										{
											err.WriteLine("downloading " + git + eq.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' }));
											wc.DownloadFile(git + eq.TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' }), perc + @"\yara.zip");
											return true;
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception) { }
			// Reached when nothing matched or any step threw; Main ignores this value and relies
			// on the zip file existing.
			return false;
		}

		static void Main(string[] args)
		{
			try
			{
				//check work folder
				if (!Directory.Exists(perc)) { Directory.CreateDirectory(perc); }
				//default config
				if (!File.Exists(perc + @"\lanrolio.config")) { File.WriteAllLines(perc + @"\lanrolio.config", new string[] { "warning=50", "dangerous=100", "extensions=*.exe|*.dll|*.doc|*.docm|*.xlsm|*.xls" }); }
				//load settings
				string[] conf = File.ReadAllLines(perc + @"\lanrolio.config");
				foreach (string impo in conf)
				{
					if (impo.StartsWith("warning="))
					{
						// A failed parse leaves warn at 0, so the else branch restores the
						// default.
						if (ulong.TryParse(impo.Split(equ, StringSplitOptions.RemoveEmptyEntries)[1], out warn))
						{ err.WriteLine("warning = " + warn.ToString()); }
						else { warn = 5; }
					}

					else if (impo.StartsWith("dangerous="))
					{
						if (ulong.TryParse(impo.Split(equ, StringSplitOptions.RemoveEmptyEntries)[1], out dang))
						{ err.WriteLine("dangerous = " + dang.ToString()); }
						else { dang = 10; }
					}
					//extensions
					else if (impo.StartsWith("extensions=")) { exts = impo.Split(equ, StringSplitOptions.RemoveEmptyEntries)[1].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries); }
				}
				// Keeps warn from exceeding dang, so the verdict bands in Scan stay ordered.
				if (warn > dang || warn < 0 || dang < 0) { warn = 50; dang = 100; }//avoid errors
				//download binaries
				if (!File.Exists(perc + @"\capa.exe"))
				{
					try
					{
						// If no archive was saved, the extraction throws and Main returns without
						// scanning.
						Scarica(git + "/mandiant/capa/releases");
						ZipFile.ExtractToDirectory(perc + @"\capa.zip", perc);
					}
					catch (Exception er) { err.WriteLine("[E] " + er.Message); return; }
				}
				if (!File.Exists(perc + @"\yara32.exe"))
				{
					try
					{
						Scarica(git + "/VirusTotal/yara/releases");
						ZipFile.ExtractToDirectory(perc + @"\yara.zip", perc);
						using (WebClient wc = new WebClient())
						{
							// The rule collection is unpacked into the work folder, where Scan
							// finds its .yar files by searching recursively.
							wc.DownloadFile(git + "/Yara-Rules/rules/archive/refs/heads/master.zip", perc + @"\yara-rules.zip");
							ZipFile.ExtractToDirectory(perc + @"\yara-rules.zip", perc);
						}
					}
					catch (Exception er) { err.WriteLine("[E] " + er.Message); return; }
				}
				//check argomenti
				if (!args.Equals(null))
				{
					//search number cmdline params
					switch (args.Length)
					{
						// Only a single argument picks a target; a path that is neither a file nor
						// a folder, or any other argument count, scans the whole profile.
						case 1:
							{
								//file or fold
								if (File.Exists(args[0])) { Scan(args[0]); }
								else if (Directory.Exists(args[0])) { Loop(args[0]); }
								else { Loop(""); }
								break;
							}
						default: { Loop(""); break; }
					}
				}
				else { Loop(""); }
				//game over. free buffer
				{
					dang = 0; warn = 0;
					Array.Clear(exts, 0, exts.Length);
					Array.Clear(conf, 0, conf.Length);
				}
			}
			catch (Exception errore) { err.WriteLine("[E] " + errore.Message); }
		}
	}
}
