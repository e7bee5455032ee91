/*
 * Runs Firebird queries for the backup helper: it checks whether any other user is attached to a
 * database, and it lists hotel databases from the AZIENDE table as backup aliases. Both query
 * methods open a reader whose connection closes with it, dispose the connection afterwards, and
 * clear every Firebird connection pool before returning. Company names are turned into aliases by
 * folding accented characters to plain uppercase letters and replacing unknown characters with
 * '~'.
 */
using CloudDataRecoveryService.Models.Customers;
using FirebirdSql.Data.FirebirdClient;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using FbCommand = FirebirdSql.Data.FirebirdClient.FbCommand;
using FbConnection = FirebirdSql.Data.FirebirdClient.FbConnection;
using FbDataReader = FirebirdSql.Data.FirebirdClient.FbDataReader;

namespace CloudDataRecoveryService.Helpers
{
    public static class FirebirdProvider
    {
        /// <summary>
        /// Opens the given connection. CommandBehavior.CloseConnection makes closing the reader
        /// also close that connection.
        /// </summary>
        public static FbDataReader GetFbDataReader(FbConnection connection, string sqlQuery)
        {
            connection.Open();
            var fbCommand = new FbCommand()
            {
                CommandText = sqlQuery,
                Connection = connection,
                CommandType = CommandType.Text
            };
            return fbCommand.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static bool IsFreeConnection(string connectionString, ApplicationItem applicationItem)
        {
            using (var connection = new FbConnection(connectionString))
            {
                // MON$ATTACHMENTS lists every attachment to the database, including the connection
                // running this query.
                string query = "select DISTINCT MON$USER, MON$REMOTE_PID, MON$REMOTE_ADDRESS FROM MON$ATTACHMENTS";
                var reader = GetFbDataReader(connection, query);
                if (!reader.IsClosed)
                {
                    while (reader.Read())
                    {
                        string user = Convert.ToString(reader["MON$USER"]);

                        // LocalDatabase.Get re-reads the JSON file for each row examined.
                        var localDatabaseModel = LocalDatabase.Get();

                        // altra connessione a firebird => non posso fare il backup
                        if (user.Trim() != localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, false).Username)
                        {
                            connection.Close();
                            // Clearing all pools keeps no pooled attachment open after the check.
                            FbConnection.ClearAllPools();
                            return false;
                        }
                    }
                }

                connection.Close();
                FbConnection.ClearAllPools();
            }
            return true;
        }

        public static List<DatabaseInfo> GetHotelDatabases(HotelBackupConfiguration hotelBackupConfiguration, string connectionString)
        {
            List<DatabaseInfo> result = new List<DatabaseInfo>();
            using (var connection = new FbConnection(connectionString))
            {
                // One row per company. Only the NOME column is used.
                string query = "select * from AZIENDE";
                var reader = GetFbDataReader(connection, query);
                while (reader.Read())
                {
                    string nome = NameToAlias(Convert.ToString(reader["NOME"]));
                    // The alias is "<prefix>_" plus the folded name. For example, prefix H and
                    // NOME "Caffè Roma" give "H_CAFFE~ROMA": the È becomes E and the space becomes
                    // '~'.
                    result.Add(new DatabaseInfo() { Alias = hotelBackupConfiguration.ApplicationPrefix + "_" + nome });
                }
                connection.Close();
                FbConnection.ClearAllPools();
            }

            return result;
        }

        /// <summary>
        /// Uppercases the name, then maps each UTF-16 char to exactly one output char, so the
        /// output length equals the input length. The checks run in order and the first match wins.
        /// </summary>
        private static string NameToAlias(string name)
        {
            // https://it.sc-yen.com/tabelle_codifica.html
            StringBuilder sb = new StringBuilder();

            List<string> code_punctuation = new List<string>() { "!", "$", "%", "&", "@", "(", ")", "+", ",", "-", ".", ";", "[", "]", "^", "_", "{", "}", "~" };
            List<string> code_a = new List<string>() { "à", "á", "â", "ã", "ä", "å", "À", "Á", "Ã", "Â", "Ä", "Å", "@" };
            List<string> code_e = new List<string>() { "è", "é", "ê", "ë", "È", "É", "Ê", "Ë", "æ", "Æ", "€" };
            List<string> code_i = new List<string>() { "ì", "í", "î", "ï", "Ì", "Í", "Î", "Ï" };
            List<string> code_o = new List<string>() { "ò", "ó", "ô", "õ", "ö", "Ò", "Ó", "Ô", "Õ", "Ö", "œ", "Œ" };
            List<string> code_u = new List<string>() { "ù", "ú", "û", "ü", "Ù", "Ú", "Û", "Ü" };
            List<string> code_c = new List<string>() { "ç", "Ç", "©" };
            List<string> code_n = new List<string>() { "ñ", "Ñ" };
            List<string> code_s = new List<string>() { "š", "Š" };
            List<string> code_y = new List<string>() { "ý", "ÿ", "Ý", "Ÿ" };
            List<string> code_z = new List<string>() { "ž", "Ž" };
            List<string> code_quotes = new List<string>() { "\"", "‘", "’", "‚", "“", "”", "„", "´", "`" };

            name = name.ToUpper();
            foreach (var chr in name)
            {
                // Only ASCII letters and digits match; accented letters fall through to the lists
                // below.
                if (System.Text.RegularExpressions.Regex.IsMatch(chr.ToString(), @"^[a-zA-Z0-9]+$"))
                {
                    // Numbers dn letters
                    sb.Append(chr);
                    continue;
                }

                // '@' also appears in code_a, but this check runs first, so '@' is kept as is.
                if (code_punctuation.Contains(chr.ToString()))
                {
                    // punctuation
                    sb.Append(chr);
                    continue;
                }

                if (code_a.Contains(chr.ToString()))
                {
                    // À Á Â Ã Ä Å à á â ã ä å
                    sb.Append('A');
                    continue;
                }

                if (code_e.Contains(chr.ToString()))
                {
                    // È É Ê Ë è é ê ë æ Æ € 
                    sb.Append('E');
                    continue;
                }

                if (code_i.Contains(chr.ToString()))
                {
                    // Ì Í Î Ï ì í î ï  
                    sb.Append('I');
                    continue;
                }

                if (code_o.Contains(chr.ToString()))
                {
                    // Ò Ó Ô Õ Ö Œ ò ó ô õ ö 
                    sb.Append('O');
                    continue;
                }

                if (code_u.Contains(chr.ToString()))
                {
                    // Ù Ú Û Ü ù ú û ü
                    sb.Append('U');
                    continue;
                }

                if (code_c.Contains(chr.ToString()))
                {
                    // Ç © ç
                    sb.Append('C');
                    continue;
                }

                if (code_n.Contains(chr.ToString()))
                {
                    //Ñ Ñ 
                    sb.Append('N');
                    continue;
                }

                if (code_s.Contains(chr.ToString()))
                {
                    // Š Š
                    sb.Append('S');
                    continue;
                }

                if (code_y.Contains(chr.ToString()))
                {
                    // Ý Ÿ ý ÿ 
                    sb.Append('Y');
                    continue;
                }

                if (code_z.Contains(chr.ToString()))
                {
                    // Ž Ž 
                    sb.Append('Z');
                    continue;
                }

                // Any quote-like mark becomes a plain apostrophe.
                if (code_quotes.Contains(chr.ToString()))
                {
                    // " ‘ ’ ‚ “ ” „ ´ `
                    sb.Append('\'');
                    continue;
                }

                // Anything left over, such as a space, '/' or '*', becomes '~'.
                sb.Append('~');

            }
            return sb.ToString();
        }

    }
}
