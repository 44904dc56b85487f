/*
 * Connects to SQL Server through OLE DB, reads a table or query result into memory and writes it
 * out as CSV to a file or the console. Main builds an sqlexp, which hooks Ctrl+C, and Run either
 * prints help or calls OutCSV. OutCSV has Argument turn the options into a connection string and a
 * SELECT, opens a TextWriter, and fills a DataTable through Database. It then writes an optional
 * header and every row via CsvField, closes the writer and the database, and reports the row count
 * and elapsed time. Any exception is printed to the console and sets m_ErrCode to 1, which Run
 * returns as the exit code.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;

namespace sqlexp
{
    public class sqlexp
    {
        /// <summary>
        /// Stays 0 on success; OutCSV's catch sets it to 1, and Run returns it as the process exit
        /// code.
        /// </summary>
        public int m_ErrCode;
        /// <summary>
        /// Writes to a Shift_JIS file when a path was given and to the console otherwise; toFile
        /// records which one applies so Close is a no-op for the console.
        /// </summary>
        private class TextWriter
        {

            private bool toFile;
            private StreamWriter sw;

            public TextWriter()
            {
                toFile = false;
            }

            public void Open(string path)
            {
                // Operators.CompareString treats null as "", so leaving out -o keeps toFile false
                // and all output goes to the console.
                if (Operators.CompareString(path, "", false) != 0)
                {
                    // Passing false for append means an existing file is overwritten, not
                    // extended.
                    sw = new StreamWriter(path, false, Encoding.GetEncoding("Shift_Jis"));
                    toFile = true;
                }
            }

            public void Close()
            {
                if (toFile)
                {
                    sw.Close();
                    sw.Dispose();
                }
            }

            public void WriteLine(string s)
            {
                if (toFile)
                {
                    sw.WriteLine(s);
                }
                else
                {
                    Console.WriteLine(s);
                }
            }
        }
        /// <summary>
        /// Collects the command-line options in Init and derives the connection string and SQL text
        /// from them; the accessor methods only return what Init computed, so they must be called
        /// after it.
        /// </summary>
        private class Argument
        {
            //コネクション文字列作成
            //Format->PROVIDER=SQLOLEDB;Data Source=(local);User ID=sa;Password=pass;Initial Catalog=NorthWind

            private string strDbServer;
		
            private bool blnSSPI;
            private string strDbUserName;
            private string strDbPassword;
            private string strDbName;
            private string strFileName;
            private string strQuery;
            private string strDbCnn;
            private string strSql;
            private bool blnShowHeader;
            /// <summary>
            /// 0 encloses only fields that need it, 1 (-c) encloses string columns, 2 (-C) encloses
            /// every field.
            /// </summary>
            private int intEnc;

            public Argument()
            {
                blnShowHeader = false;
                intEnc = 0;
            }
		
            //ホスト変数初期化
            public void Init(string[] args)
            {
                int I;

                // Options that take a value read args[++I], which consumes the next argument and
                // skips it in the loop; a value option given last runs past the array and throws.
                // Unknown arguments are ignored, and a repeated option keeps its last value.
                for (I = 0; I <= args.Length - 1; I++)
                {
                    string O = args[I];
                    if (Operators.CompareString(O, "-S", false) == 0)
                    {
                        strDbServer = args[++I];
                    }
                    else if (Operators.CompareString(O, "-E", false) == 0)
                    {
                        blnSSPI = true;
                    }
                    else if (Operators.CompareString(O, "-U", false) == 0)
                    {
                        strDbUserName = args[++I];
                    }
                    else if (Operators.CompareString(O, "-P", false) == 0)
                    {
                        strDbPassword = args[++I];
                    }
                    else if (Operators.CompareString(O, "-d", false) == 0)
                    {
                        strDbName = args[++I];
                    }
                    else if (Operators.CompareString(O, "-o", false) == 0)
                    {
                        strFileName = args[++I];
                    }
                    else if (Operators.CompareString(O, "-q", false) == 0)
                    {
                        strQuery = args[++I];
                    }
                    else if (Operators.CompareString(O, "-h", false) == 0)
                    {
                        blnShowHeader = true;
                    }
                    else if (Operators.CompareString(O, "-c", false) == 0)
                    {
                        // -c and -C write the same field, so whichever comes later on the command
                        // line wins.
                        intEnc = 1;
                    }
                    else if (Operators.CompareString(O, "-C", false) == 0)
                    {
                        intEnc = 2;
                    }
                }
			
                //サーバー名がblank->(local)
                if (Operators.CompareString(strDbServer, "", false) == 0)
                {
                    // Also reached when -S was never given, because CompareString treats the null
                    // field as "".
                    strDbServer = "(local)";
                }
			
                //ログインID,パスワードがblank->SSPI
                if (Operators.CompareString(strDbUserName, "", false) == 0 && Operators.CompareString(strDbPassword, "", false) == 0)
                {
                    // Integrated security is used without -E when neither -U nor -P was given; if
                    // only one of them is given, SQL login is used with the other left empty.
                    blnSSPI = true;
                }
			
                //SSPI接続はID,PASSWORD-Prompt不要
                if (blnSSPI)
                {
                    strDbCnn = "PROVIDER=SQLOLEDB;Data Source=" + strDbServer + ";Integrated Security=SSPI;";
                }
                else
                {
                    // For example, -S db1 -U app -P pw gives "PROVIDER=SQLOLEDB;Data
                    // Source=db1;UID=app;PWD=pw;".
                    strDbCnn = "PROVIDER=SQLOLEDB;Data Source=" + strDbServer + ";UID=" + strDbUserName + ";PWD=" + strDbPassword + ";";
                }

                //DB初期化子
                if (Operators.CompareString(strDbName, "", false) != 0)
                {
                    // Appended after the authentication part, so -d Northwind adds "Initial
                    // Catalog=Northwind;" to the end.
                    strDbCnn = strDbCnn + "Initial Catalog=" + strDbName + ";";
                }

                //コマンド文字列作成
                if (Operators.CompareString(strQuery, "", false) == 0)
                {
                    strSql = "";
                }
                else
                {
                    // InStr returns a 1-based position or 0, and any occurrence of SELECT counts,
                    // even inside a table name. -q Customers gives "SELECT * FROM Customers",
                    // while -q "select id from T" gives "SELECT * FROM (select id from T)
                    // NO_TABLE".
                    if (Strings.InStr(Strings.UCase(strQuery), "SELECT", CompareMethod.Text) == 0)
                    {
                        //指定が"SELECT"を含まない場合はテーブルがクエリ
                        strSql = "SELECT * FROM " + strQuery;
                    }
                    else
                    {
                        //指定が"SELECT"を含む場合はSELECT文
                        strSql = "SELECT * FROM (" + strQuery + ") NO_TABLE";
                    }
                }
            }
		
            public string ConnectionString()
            {
                return strDbCnn;
            }
		
            public string OutFileName()
            {
                return strFileName;
            }
		
            public string Query()
            {
                return strSql;
            }
		
            public bool ShowHeader()
            {
                return blnShowHeader;
            }
		
            /// <summary>
            /// Returns 0, 1 or 2 as set by -c and -C; OutCSV picks the quoting rule per field from
            /// it.
            /// </summary>
            public int Enclose()
            {
                return intEnc;
            }
        }
	
        /// <summary>
        /// Holds the connection, adapter, data set and table that DbOpen creates, so they stay
        /// alive for reading until DbClose releases them.
        /// </summary>
        private class Database
        {

            //Ole接続クラス
            private OleDbConnection OleCon;

            //Ole直接・間接転送クラス
            private OleDbDataAdapter OleDA;

            //データセットクラス
            private DataSet dtSet;

            //データテーブルクラス
            private DataTable dtTable;
		
            public Database()
            {
		
            }
		
            public DataTable DataTable()
            {
                return dtTable;
            }
		
            //OLE-SQLServer データベースOPEN-セッション＆クエリ実行
            public void DbOpen(string ConnectionString, string SQL)
            {
                OleCon = new OleDbConnection(ConnectionString);
                OleDA = new OleDbDataAdapter(SQL, OleCon);
                dtSet = new DataSet();
                // Fill opens the connection itself when it is closed and closes it again
                // afterwards, so no explicit Open is needed.
                OleDA.Fill(dtSet);
                // Only the first result table is kept; further result sets from the query are not
                // read.
                dtTable = dtSet.Tables[0];
            }
		
            //OLE-SQLServer データベースCLOSE
            public void DbClose()
            {
                // Must follow a successful DbOpen, since these fields are only assigned there.
                dtTable.Dispose();
                dtSet.Dispose();
                OleDA.Dispose();
                OleCon.Close();
                OleCon.Dispose();
            }
        }
	
        //初期化
        public sqlexp()
        {
            m_ErrCode = 0;
            // Registered once per instance, so Ctrl+C at any point while Run is working ends the
            // program through Ctrl_C_Pressed.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(Ctrl_C_Pressed);
        }
	
        //Terminate
        public void Ctrl_C_Pressed(object sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine("[Ctrl]＋[C]キーが押されました");
            // Ends the application from inside the handler instead of returning to the interrupted
            // code.
            ProjectData.EndApp();
        }


        //サブルーチンメイン
        public int Run(string[] args)
        {
            int Run = 0;
		
            // Help is shown only when there are no arguments or the first one is /? or -?; a later
            // -? is ignored by Init. Help leaves the return value at 0.
            if (args.Length == 0 || Operators.CompareString(args[0], "/?", false) == 0 || Operators.CompareString(args[0], "-?", false) == 0)
            {
                //ヘルプ
                ShowHelp();
            }
            else
            {
                //コマンド実行
                OutCSV(args);
                // Read after OutCSV returns, so it carries the 1 set in OutCSV's catch when the
                // export failed.
                Run = m_ErrCode;
            }
            return Run;
        }
	
        //CSV項目変換 (引用符は二重にし、囲まない項目もカンマ・引用符・改行を含めば囲む)
        private static readonly char[] CsvSpecialChars = { ',', '"', '\r', '\n' };

        /// <summary>
        /// Doubles inner quotes and wraps the field. For example, a"b becomes "a""b", x,y becomes
        /// "x,y" even when enclose is false, and 123 with enclose false stays 123.
        /// </summary>
        private static string CsvField(string s, bool enclose)
        {
            if (enclose || s.IndexOfAny(CsvSpecialChars) >= 0)
            {
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            return s;
        }

        //ヘルプ表示
        private void ShowHelp()
        {
            Console.WriteLine("SQL Server に接続し、テーブルまたはクエリの結果をCSV形式で出力します。");
            Console.WriteLine("");
            Console.WriteLine("使用法 : SQLEXP オプション ...");
            Console.WriteLine("オプション：");
            Console.WriteLine("  [-U login_id]       ユーザーのログインIDを指定します。");
            Console.WriteLine("  [-P password]       ユーザーが指定するパスワードです。");
            Console.WriteLine("  [-E]                信頼関係接続を使用して SQL Server にログオンします。");
            Console.WriteLine("  [-S server_name]    接続先となる SQL Server のインスタンスを指定します。");
            Console.WriteLine("                      省略された場合はローカル コンピュータ上の既定のインスタンスに接続します。");
            Console.WriteLine("  [-d db_name]        初期データベースを指定します。省略された場合はログインの既定データベースが設定されます。");
            Console.WriteLine("  [-q query]          CSVの元となるテーブルまたはクエリを指定します。");
            Console.WriteLine("  [-o output_file]    出力先ファイル名を指定します。省略された場合は結果をコンソールに出力します。");
            Console.WriteLine("  [-h]                CSVの1行目にフィールド名を出力します。");
            Console.WriteLine("  [-c]                文字列をダブルクォーテーションで囲みます。");
            Console.WriteLine("  [-C]                すべての項目をダブルクォーテーションで囲みます。");
            Console.WriteLine("  [-?]                構文の概要を表示します。");
            Console.WriteLine("");
            Console.WriteLine("使用例 : SQLEXP -E -d Northwind -q Customers -o C:\\customers.csv -h -c");
        }

        //CSV出力処理
        private void OutCSV(string[] args)
        {
            Argument objArg;
            Database objDB;
            int count = 0;
            int I = 0;
            StringBuilder str = new StringBuilder();
            int startTime;
            TextWriter tw = new TextWriter();

            objArg = new Argument();
            objDB = new Database();
		
            // Resets the VB Err state so that Err() in the catch reflects only this export's
            // exception.
            ProjectData.ClearProjectError();
            try
            {
                //実行開始時間
                startTime = Environment.TickCount;
			
                //引数のセットアップ
                objArg.Init(args);
			
                //出力ファイルのオープン
                tw.Open(objArg.OutFileName());
			
                //データベースのオープン
                objDB.DbOpen(objArg.ConnectionString(), objArg.Query());
			
                //CSVヘッダの処理
                if (objArg.ShowHeader())
                {
                    // Column names are always quoted, whatever -c or -C say.
                    for (I = 0; I <= objDB.DataTable().Columns.Count - 1; I++)
                    {
                        if (I == 0)
                        {
                            // The one StringBuilder is reused for every line, so it is emptied at
                            // the first column instead of being created again.
                            str.Length = 0;
                        }
                        else
                        {
                            str.Append(",");
                        }
                        //区切り文字を挿入
                        str.Append(CsvField(objDB.DataTable().Columns[I].ColumnName, true));
                    }
                    tw.WriteLine(str.ToString());
                }
			
                //CSV内容の処理
                foreach (DataRow dr in objDB.DataTable().Rows)
                {
                    for (I = 0; I <= objDB.DataTable().Columns.Count - 1; I++)
                    {
                        if (I == 0)
                        {
                            str.Length = 0;
                        }
                        else
                        {
                            str.Append(",");
                        }

                        // dr[I] + "" turns a DBNull into an empty string and any other value into
                        // its ToString text before quoting is decided.
                        if (objArg.Enclose() == 0)
                        {
                            //その他の文字列をフォーマット変換
                            str.Append(CsvField(dr[I] + "", false));
                        }
                        else if (objArg.Enclose() == 2)
                        {
                            //常に文字列をフォーマット変換
                            str.Append(CsvField(dr[I] + "", true));
                        }
                        else if (Operators.CompareString(objDB.DataTable().Columns[I].DataType.ToString(), "System.String", false) == 0)
                        {
                            //文字列をフォーマット変換
                            str.Append(CsvField(dr[I] + "", true));
                        }
                        else
                        {
                            //その他をフォーマット変換
                            str.Append(CsvField(dr[I] + "", false));
                        }
                    }
                    tw.WriteLine(str.ToString());
                    // Counts data rows only; the header line is not included.
                    count++;
                }

                //出力ファイルのクローズ
                tw.Close();

                //データベースのクローズ
                objDB.DbClose();

                //実行時間表示
                startTime = Environment.TickCount - startTime;
                // TickCount is in milliseconds, and the difference fills the {0} placeholder
                // through Console.WriteLine's format overload. FormatNumber with 0 decimals adds
                // digit grouping, so 1234 rows print as 1,234 under a comma-grouping culture.
                Console.WriteLine(Strings.FormatNumber(count, 0) + " 件のエクスポートが完了しました。 (処理時間:{0}ミリ秒)", startTime);
            }
            catch (Exception ex) 
            {
                // Loads the exception into the VB Err object so its Number and Description can be
                // read below.
                ProjectData.SetProjectError(ex);	
                // Err().Number 9 is the VB "subscript out of range" code; an option given last
                // with no value (args[++I] past the end) lands here and is reported as a missing
                // or bad parameter rather than the raw message.
                if (Information.Err().Number == 9)
                {
                    Console.WriteLine("パラメタが不足しているか値が不正です。");
                }
                else
                {
                    // Every other failure, such as a connection, SQL or file error, prints the
                    // exception's message.
                    Console.WriteLine(Information.Err().Description);
                }
                m_ErrCode = 1;
                // Clears Err again so the state does not outlive this handler.
                ProjectData.ClearProjectError();

                //出力ファイルのクローズ
                tw.Close();
            }			
        }
	
        [STAThread]

        public static int Main(string[] args)
        {
            sqlexp sqlcmd;
            sqlcmd = new sqlexp();
            // The value returned here becomes the process exit code: 0 for help or success, 1
            // after a failed export.
            return sqlcmd.Run(args);
        }
    } // class sqlexp
} // namespace sqlexp
