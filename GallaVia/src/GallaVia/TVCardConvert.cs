/*
 * Pulls the name, first email, first phone and organization out of each contact card with regular
 * expressions and writes them as quoted rows under a header. mConvert parses first, then writes,
 * then prints the count, and MatchLine supplies every field value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace GallaVia {
	public class TVCardConvert {
		static List<VCardContact> ParseVCardFile(string filePath) {
			List<VCardContact> vContacts = new List<VCardContact>();
			string vAllText = File.ReadAllText(filePath);
			// Skip(1) drops the text before the first card, which is empty when the file starts with it.
			string[] vCards = vAllText.Split(new[] { "BEGIN:VCARD" }, StringSplitOptions.None).Skip(1).ToArray();
			foreach (string vCard in vCards) {
				VCardContact vContact = new VCardContact();
				vContact.FullName = MatchLine(vCard, @"FN:(.+)");
				vContact.Email = MatchLine(vCard, @"EMAIL[^:]*:(.+)");
				vContact.Phone = MatchLine(vCard, @"TEL[^:]*:(.+)");
				// Capture stops at the first semicolon or line end, so "ORG:Acme;Sales" yields
				// "Acme".
				vContact.Organization = MatchLine(vCard, @"ORG[^:]*:([^;\r\n]*)"); // basic org extraction
				vContacts.Add(vContact);
			}
			return vContacts;
		}

		static string MatchLine(string vText, string vPattern) {
			Match vMatch = Regex.Match(vText, vPattern);
			// Only the first match counts, and the dot stops at a newline, so the value ends with
			// its line, and Trim drops a trailing carriage return. Absent fields become empty
			// strings.
			return vMatch.Success ? vMatch.Groups[1].Value.Trim() : "";
		}

		static void WriteToCsv(List<VCardContact> vContacts, string vFilePath) {
			// Replaces any existing file, and disposal flushes the rows.
			using (StreamWriter vWriter = new StreamWriter(vFilePath)) {
				vWriter.WriteLine("Full Name,Email,Phone,Organization");
				foreach (var c in vContacts) {
					string vLine = $"\"{c.FullName}\",\"{c.Email}\",\"{c.Phone}\",\"{c.Organization}\"";
					vWriter.WriteLine(vLine);
				}
			}
		}
		static public void mConvert(string vInputFile, string vOutputFile) {
			string vInputFilePath = @vInputFile;
			string vOutputFilePath = @vOutputFile;     // Output CSV

			List<VCardContact> vContacts = ParseVCardFile(vInputFilePath);
			WriteToCsv(vContacts, vOutputFilePath);

			Console.WriteLine($"✅ Exported {vContacts.Count} contacts to {vOutputFilePath}");
		}
	}
}
