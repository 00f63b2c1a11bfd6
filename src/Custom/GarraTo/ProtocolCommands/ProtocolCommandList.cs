/*
 * Keeps two tables of protocol command descriptions and returns the one whose name matches a
 * requested command text. The static constructor fills a fixed built-in table. When a
 * ProtocolCommands.txt exists in the working directory, it also parses each line of that file
 * through GetTokenFrom into a second table. GetPotocolCommand searches the file table first and
 * the built-in table second, compares names without regard to case, and logs every request and its
 * outcome through AppLog. Both arrays are assigned only in the static constructor, so their
 * contents are fixed before the first lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Custom.GarraTo.Log;

namespace Custom.GarraTo.ProtocolCommands
{
    public static class ProtocolCommandList
    {
        /// <summary>
        /// Holds the entries parsed from the text file. It stays null when the file is missing or
        /// yields no valid line, and lookups then go straight to the built-in table.
        /// </summary>
        private static ProtocolCommand[] oFileCommands;
        /// <summary>
        /// This fixed table is searched after the file table. Every name in it is a descriptive
        /// string longer than four characters.
        /// </summary>
        private static ProtocolCommand[] oBuiltInCommands;

        /// <summary>
        /// Runs once, before the first use of the class, so the file is read only once and edits
        /// made to it while the program runs are not seen.
        /// </summary>
        static ProtocolCommandList()
        {
            // Each entry passes a name, a byte value, a flag and the number 7. Several names
            // appear more than once, but lookup returns the first entry with a matching name, so
            // later duplicates are never handed out.
            oBuiltInCommands = new ProtocolCommand[] {
                new ProtocolCommand("KM270-3A-V1.00"					, 0x0A, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 *"					, 0x24, true	, 7)
                ,new ProtocolCommand("KM270-6-V1.00"					, 0x3D, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Input busy"		, 0x58, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Input error"		, 0x20, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Data"				, 0x20, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Diameter > max"	, 0x0E, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Diameter < min"	, 0x0A, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Empty pipe"		, 0x02, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Empty pipe"		, 0x0B, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Empty pipe"		, 0x02, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Empty pipe"		, 0x01, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Ready"			, 0x20, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Ready"			, 0x28, true	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Over cutting"		, 0x08, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : In cutting"		, 0x09, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Cutting done"		, 0x05, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00"					, 0x06, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00"					, 0x01, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-4-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-5-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Stopped"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Cutting done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Release"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : Weigh."			, 0x0A, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Dec. pipe"		, 0x0A, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Closed"			, 0x0A, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Open"				, 0x0A, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Set well"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Set well"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Stopped"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Hold"				, 0x00, false	, 7)
                ,new ProtocolCommand("KM280-2-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM280-2-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Cutting done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Proc. done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Proc. done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Proc. done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 - Teaching"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 - Teaching"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 - Teaching"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 - Teaching"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 - Teaching"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3B-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Div.setting done"	, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Surface . error"	, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : STOP"				, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : Low level"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Proc. done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P)Conv 2"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P)Conv 1"		, 0x01, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P)Gate on"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P)Conv on"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P)Conv rel"	, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Img. Repeat"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Empty slot"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : STOP"				, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : Proc. done"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : WAITING"			, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Standby"			, 0x05, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Div.setting done"	, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P)Marking"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : (T.P) Slave Inv"	, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00"					, 0x20, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : DATA COMING"		, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : STANDING"			, 0x24, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : 510m"				, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00 - SetProcDone"		, 0x20, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00"					, 0x55, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00"					, 0x66, false	, 7)
                ,new ProtocolCommand("KM270-3A-V1.00"					, 0x1D, false	, 7)
                ,new ProtocolCommand("KM270-3B-V1.00"					, 0x1D, false	, 7)
                ,new ProtocolCommand("KM270-4-V1.00"					, 0x01, false	, 7)
                ,new ProtocolCommand("KM270-5-V1.00"					, 0x14, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM280-2-V1.00"					, 0x00, false	, 7)
                ,new ProtocolCommand("KM270-1-V1.00 : Data"				, 0x0E, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Data"				, 0x0E, false	, 7)
                ,new ProtocolCommand("KM270-6-V1.00 : Data"				, 0x0E, false	, 7)
                ,new ProtocolCommand("KM270-2-V1.00 : Ready"			, 0x01, false	, 7)
            };

            // Environment.CurrentDirectory is the process working directory, which need not be the
            // executable's folder. The file is found only when the program is started from the
            // folder that holds it.
            string sFilePath = Path.Combine(Environment.CurrentDirectory, "ProtocolCommands.txt");

            // Without the file, only the built-in table is used.
            if (File.Exists(sFilePath) == false)
                return;

            string[] cmdRequestList = File.ReadAllLines(sFilePath);

            int nIndex = 0;

            List<ProtocolCommand> oList = new List<ProtocolCommand>();

            foreach (string sCommand in cmdRequestList)
            {
                if (nIndex >= cmdRequestList.Length) break;

                // nIndex moves in step with the foreach, so each line is parsed exactly once, in
                // file order.
                ProtocolCommand oCommand = GetTokenFrom(cmdRequestList[nIndex]);

                // Blank lines, the "[Commands]" header, lines shorter than four characters and
                // lines that do not start with a four-character name yield null and are dropped.
                if (oCommand != null)
                    oList.Add(oCommand);

                nIndex++;
            }

            // An empty or fully invalid file leaves oFileCommands null rather than an empty array.
            if (oList.Count > 0)
                oFileCommands = oList.ToArray();
        }
        /// <summary>
        /// Parses one line of the form NAME [0xLEN] [True|False] [TIMEOUT], with fields separated
        /// by spaces or tabs. Trailing fields may be left out, but those present must keep this
        /// order. For example, "AB12 0x10 True 500" gives Command AB12, ResponseLength 16,
        /// ResponseOnTimeout true and Timeout 500. Fields left out keep whatever the parameterless
        /// ProtocolCommand constructor sets.
        /// </summary>
        private static ProtocolCommand GetTokenFrom(string sCommand)
        {
            char[] oSeparators = new char[] { ' ', '\t' };

            string sLocalValue = sCommand;

            ProtocolCommand oLocalCommand = null;

            if (string.IsNullOrEmpty(sLocalValue))
                return oLocalCommand;

            if (sLocalValue == "[Commands]")
                return oLocalCommand;

            if (sLocalValue.Length < 4)
                return oLocalCommand;

            // The object is created before the name check, but a failed check returns null, not
            // this partly filled object.
            oLocalCommand = new ProtocolCommand();

            Regex oRegex = new Regex(@"^[A-Za-z0-9]{4}");

            // Only the first four characters form the name. "AB12XYZ 0x10" gives name AB12 and
            // leaves "XYZ 0x10"; its first field XYZ matches none of the later patterns, so the
            // result carries only a name.
            if (!oRegex.IsMatch(sLocalValue.Substring(0, 4)))
                return null;

            oLocalCommand.Command = sLocalValue.Substring(0, 4);

            // Trimming spaces and tabs here, and after each consumed field, makes the next field
            // start at index 0, which every anchored pattern below relies on.
            sLocalValue = sLocalValue.Substring(4).Trim(oSeparators);

            if (string.IsNullOrEmpty(sLocalValue))
                return oLocalCommand;

            oRegex = new Regex(@"^0x([A-Fa-f0-9]+)");

            // The last field on the line has no separator after it and runs to the line's end.
            int nFieldEnd = sLocalValue.IndexOfAny(oSeparators, 0);
            if (nFieldEnd < 0)
                nFieldEnd = sLocalValue.Length;

            // The 0x prefix is required, so a bare number such as "AB12 16" is not read as a
            // length and ends up as Timeout 16 instead. More than eight hex digits make
            // Convert.ToInt32 throw an OverflowException, and values from 0x80000000 upward come
            // back negative.
            if (oRegex.IsMatch(sLocalValue.Substring(0, nFieldEnd)))
            {
                // The reply length is a count of bytes written in hex: 0x10 gives 16.
                oLocalCommand.ResponseLength = Convert.ToInt32(oRegex.Match(sLocalValue).Groups[1].Value, 16);

                // When no hex field was found, this step is skipped and the same text stays for
                // the flag and timeout checks.
                sLocalValue = sLocalValue.Substring(nFieldEnd).Trim(oSeparators);
            }

            if (string.IsNullOrEmpty(sLocalValue))
                return oLocalCommand;

            oRegex = new Regex(@"^True|False");

            // The field end is searched again because the previous step may have consumed a field
            // and shortened the text.
            nFieldEnd = sLocalValue.IndexOfAny(oSeparators, 0);
            if (nFieldEnd < 0)
                nFieldEnd = sLocalValue.Length;

            if (oRegex.IsMatch(sLocalValue.Substring(0, nFieldEnd)))
            {
                // Convert.ToBoolean turns the field into the flag, so "AB12 False" sets
                // ResponseOnTimeout to false whether or not a length came first.
                oLocalCommand.ResponseOnTimeout = Convert.ToBoolean(sLocalValue.Substring(0, nFieldEnd));

                sLocalValue = sLocalValue.Substring(nFieldEnd).Trim(oSeparators);
            }

            if (string.IsNullOrEmpty(sLocalValue))
                return oLocalCommand;

            oRegex = new Regex(@"^[0-9]");

            // Unlike the earlier fields, the timeout is parsed from the whole remainder rather
            // than one field, so it must be the last thing on the line.
            if (oRegex.IsMatch(sLocalValue))
                oLocalCommand.Timeout = Convert.ToInt32(sLocalValue);

            return oLocalCommand;
        }

        /// <summary>
        /// Returns the first entry whose name equals cmdText ignoring case, searching the file
        /// table before the built-in table, or null when neither has it. File names are always
        /// exactly four characters and every built-in name is longer, so a four-character request
        /// can match only a file entry and a longer one only a built-in entry.
        /// </summary>
        public static ProtocolCommand GetPotocolCommand(string cmdText)
        {
            // Every request is logged, including those that end up not found.
            AppLog.LogMessageOnFile($"Command received => {cmdText}");

            // A null table means the file was missing or gave no command.
            if (oFileCommands != null)
            {
                if (oFileCommands.Length > 0)
                {
                    for (int index = 0; index < oFileCommands.Length; index++)
                    {
                        // ToUpper on both sides makes the comparison case-insensitive, so a
                        // request of "ab12" finds a file entry named "AB12".
                        if (oFileCommands[index].Command.ToUpper() == cmdText.ToUpper())
                        {
                            // The format has a single placeholder, so only the name reaches the
                            // log.
                            AppLog.LogMessageOnFile(string.Format("Real Command {0}", oFileCommands[index].Command, oFileCommands[index].ResponseLength, oFileCommands[index].ResponseOnTimeout, oFileCommands[index].Timeout));

                            // The stored object itself is returned, so a caller that changes its
                            // properties changes what later lookups return.
                            return oFileCommands[index];
                        }
                    }
                }
            }

            // Reached when the file table is null, empty or has no matching name.
            for (int index = 0; index < oBuiltInCommands.Length; index++)
            {
                if (oBuiltInCommands[index].Command.ToUpper() == cmdText.ToUpper())
                {
                    AppLog.LogMessageOnFile(string.Format("Real Command {0}", oBuiltInCommands[index].Command, oBuiltInCommands[index].ResponseLength, oBuiltInCommands[index].ResponseOnTimeout, oBuiltInCommands[index].Timeout));

                    return oBuiltInCommands[index];
                }
            }

            AppLog.LogMessageOnFile("Command not found.");

            // A null result tells the caller the command is unknown, and the "Command not found."
            // log line records it.
            return null; 
        }
    }
}
