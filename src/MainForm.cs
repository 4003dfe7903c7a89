/*
 * Runs as a small Windows Forms window that a controlling process drives through posted thread
 * messages, to build, trim and fully process an Analysis Services database from an XMLA template
 * stored in an Oracle schema. The constructor reads the thread and window handles and the
 * connection settings from positional command-line arguments, then posts its own window handle
 * back so the controller can send the step messages that WndProc dispatches. The build step
 * rewrites the template with the schema, database name and localized captions, and captures the
 * old database's connection string and role permissions before deleting it and running the Create.
 * The cube-delete step reapplies those saved roles and drops cubes chosen by a classification
 * setting. The processing step drops excluded dimensions and runs ProcessFull, and for custom
 * models it writes cube levels and measures back to Oracle. Errors appear in a message box in
 * debug mode and otherwise go to the controller window as WM_COPYDATA text.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.AdomdClient;

using Oracle.DataAccess.Client;

namespace GalnoTro
{
    /// <summary>
    /// Acts mainly as a message endpoint; its single button runs the build, cube-delete and process
    /// steps in sequence for manual use.
    /// </summary>
    public class mainForm : Form
    {
        /// <summary>
        /// Message numbers shared with the controlling thread: the ones tested in WndProc arrive as
        /// requests and the others are posted back as status replies, so both sides must use the
        /// same values.
        /// </summary>
        const int ZE_MAKECOMMUNICATION      = 41248;
        const int ZE_CHECK_NET_FRAMEWORK    = 41249;
        const int ZE_NET_FRAMEWORK_OK       = 41250;
        const int ZE_NET_FRAMEWORK_ERROR    = 41251;
        const int ZE_CHECK_ADOMD_FRAMEWORK  = 41252;
        const int ZE_ADOMD_FRAMEWORK_OK     = 41253;
        const int ZE_ADOMD_FRAMEWORK_ERROR  = 41254;
        const int ZE_STARTCREATING          = 41255;
        const int ZE_ENDCREATING            = 41256;
        const int ZE_STARTPROCESSING        = 41257;
        const int ZE_ENDPROCESSING          = 41264;
        const int ZE_DELETE_CUBES           = 41265;
        const int ZE_DELETE_CUBES_OK        = 41266;
        const int ZE_CONN_ANA               = 41280;
        const int ZE_CONN_SQL               = 41281;
        const int ZE_CONN_ANA_OK            = 41282;
        const int ZE_CONN_SQL_OK            = 41283;
        const int ZE_ERROR_CONN_OLAPDEFINITION = 41287;
        const int ZE_PROCESS_NOK            = 41299;

        /// <summary>
        /// Standard Windows message that copies a data block to another window; SendErrorMessage
        /// uses it to deliver error text to windowHandle.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Thread id taken from args[0]; every PostThreadMessage status reply goes to it.
        /// </summary>
        int threadHandle;
        /// <summary>
        /// Window handle taken from args[1]; it receives error text through SendErrorMessage.
        /// </summary>
        int windowHandle;

        /// <summary>
        /// These settings are filled only from the positional arguments; any position not supplied
        /// leaves its field null.
        /// </summary>
        string  vServerAna; 
        string  vDataBaseAna; 
        string  vServerSQL; 
        string  vDataBaseSQL; 
        string  vUserSQL; 
        string  vPasswordSQL; 
        /// <summary>
        /// Chooses, in every catch block, between a local MessageBox and an error message sent to
        /// the controller window.
        /// </summary>
        bool    vDebugMode; 
        /// <summary>
        /// Built once in the constructor from the Oracle server, user and password arguments; every
        /// ConnectSQL opens a new connection with it.
        /// </summary>
        string  vConnStringSQL;
        /// <summary>
        /// Rebuilt by each ConnectA call and included in its error text so a failed connection
        /// shows the exact string used.
        /// </summary>
        string  vConnstringOLAP;
        /// <summary>
        /// Set by SetConnectionString from the existing database's data source; null makes
        /// BuildDataBase write a connection string built from the arguments instead.
        /// </summary>
        string  vOldSQLConnString;
        /// <summary>
        /// Set by ConnectA to "10" when the server version starts with those two characters,
        /// otherwise null.
        /// </summary>
        string  vSQLServerVersion;

        /// <summary>
        /// Set after the ALTER SESSION of the current session succeeds.
        /// </summary>
        bool   vOraSchemaChanged = false;

        /// <summary>
        /// Shared ADOMD connection; each ConnectA closes and replaces it, and BuildDataBase closes
        /// and clears it once the Create has run.
        /// </summary>
        AdomdConnection vADOMDconn;

        // Ora connection params
        OracleConnection vOraConn;

        /// <summary>
        /// Filled by SaveSecurityCollection during the build and read by LoadSecurityCollection
        /// during cube deletion, so both steps must run in this process in that order.
        /// </summary>
        List<UserSecurityRoles> roleList = new List<UserSecurityRoles>();

        private System.Windows.Forms.Button button1;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Same field layout as the Win32 COPYDATASTRUCT; lpData is marshalled as a pointer to a
        /// null-terminated ANSI string.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        /// <summary>
        /// Integer-handle overload; no call in this class uses it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int SendMessage(int hwnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Synchronous send used for WM_COPYDATA, so the string buffer stays valid until the
        /// receiving window has handled it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern int SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Posts to the controller's thread queue rather than a window; this overload carries all
        /// status replies and the initial handshake.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostThreadMessage(int threadId, int msg, int wParam, int lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostThreadMessage(int threadId, int msg, int wParam, ref COPYDATASTRUCT lParam);


        /// <summary>
        /// Argument order: thread id, window handle, Analysis server, Analysis database, Oracle
        /// data source, Oracle schema, Oracle user, Oracle password, debug flag.
        /// </summary>
        public mainForm(string[] args)
        {
            InitializeComponent();

            this.Text = "MSSAS builder - Pantheon";

            vDebugMode = false;

            // Arguments beyond the ninth are ignored; a shorter list leaves the later fields unset
            // and debug mode off.
            for(int i=0; i < args.Length; i++)
            {
                // Convert.ToInt32 throws FormatException for a non-numeric handle, which stops
                // construction.
                if      (i == 0) threadHandle     = Convert.ToInt32(args[0]);
                else if (i == 1) windowHandle     = Convert.ToInt32(args[1]);
                else if (i == 2) vServerAna       = args[2];
                else if (i == 3) vDataBaseAna     = args[3];
                else if (i == 4)
                {   
                    vServerSQL = args[4];

                    // Finds the second colon and replaces it with a slash, so "a:b:c" becomes
                    // "a:b/c"; with fewer than two colons n is -1 and Remove throws.
                    int n = vServerSQL.IndexOf(":", vServerSQL.IndexOf(":") + 1);
                    vServerSQL = vServerSQL.Remove(n, 1);
                    vServerSQL = vServerSQL.Insert(n, "/");
                }
                else if (i == 5) vDataBaseSQL     = args[5];
                else if (i == 6) vUserSQL         = args[6];
                else if (i == 7) vPasswordSQL     = args[7];
                else if (i == 8) 
                {
                    // Convert.ToChar requires a one-character string and throws otherwise; only
                    // "1" turns debug mode on.
                    if (Convert.ToChar(args[8]) == '1')
                    {
                        vDebugMode = true;
                    }
                    else
                    {
                        vDebugMode = false;
                    }
                }

            }

            // Reading this.Handle creates the window handle if needed; the controller receives it
            // in lParam and sends its step messages to it.
            PostThreadMessage(threadHandle, ZE_MAKECOMMUNICATION, 0, (int)this.Handle);

            // Uses the slash-converted server from args[4] as the Oracle data source.
            vConnStringSQL = "Data Source=" + vServerSQL + ";User Id=" + vUserSQL + ";Password=" + vPasswordSQL;

        }

        /// <summary>
        /// Each known request runs its step synchronously on the UI thread and the step posts its
        /// own reply; messages handled here are not passed to the base class.
        /// </summary>
        protected override void WndProc(ref Message m)
        {

            if (m.Msg == ZE_CHECK_NET_FRAMEWORK)
            {
                // Replies with the OK or ERROR message according to the check's result.
                if (!CheckForNetInstalled()) PostThreadMessage(threadHandle, ZE_NET_FRAMEWORK_ERROR, 0, 0);
                else PostThreadMessage(threadHandle, ZE_NET_FRAMEWORK_OK, 0, 0);

            }
            else if (m.Msg == ZE_CHECK_ADOMD_FRAMEWORK)
            {
                if (!CheckForADOMDInstalled()) PostThreadMessage(threadHandle, ZE_ADOMD_FRAMEWORK_ERROR, 0, 0);
                else PostThreadMessage(threadHandle, ZE_ADOMD_FRAMEWORK_OK, 0, 0);
            }
            else if (m.Msg == ZE_STARTCREATING)
            {
                // BuildDataBase, ProcessDataBase and DeleteCubes post their own completion
                // replies.
                BuildDataBase();
            }
            else if (m.Msg == ZE_STARTPROCESSING)
            {
                ProcessDataBase();
            }
            else if (m.Msg == ZE_DELETE_CUBES)
            {
                DeleteCubes();
            }
            else if (m.Msg == ZE_CONN_ANA)
            {
                // Only success is posted back; a failed connection is reported through the error
                // text path inside ConnectA.
                if (ConnectA(false)) PostThreadMessage(threadHandle, ZE_CONN_ANA_OK, 0, 0);
            }
            else if (m.Msg == ZE_CONN_SQL)
            {
                if (ConnectSQL()) PostThreadMessage(threadHandle, ZE_CONN_SQL_OK, 0, 0);
            }
            else base.WndProc(ref m);
        }


        /// <summary>
        /// Returns true only when the connection opened; connectDatabase adds the Analysis database
        /// as Initial Catalog, which the processing and cube-delete steps need for their XMLA
        /// commands.
        /// </summary>
        bool ConnectA(bool connectDatabase)
        {
            bool bRes = false;

                if (vServerAna != "")
                {
                    try
                    {
                        // Any earlier connection is closed first so only one ADOMD connection is
                        // held at a time.
                        if (vADOMDconn != null)
                        {
                            vADOMDconn.Close();
                            vADOMDconn = null;
                        }

                        // Connects with Windows integrated security, so the process account must
                        // have rights on the Analysis server.
                        vConnstringOLAP = "Provider=MSOLAP.3;Data Source=" + vServerAna + ";Integrated Security=SSPI";

                        // The catalog is added only when requested and the database name is not
                        // empty; BuildDataBase connects without it because the database may not
                        // exist yet.
                        if (connectDatabase && vDataBaseAna != "")
                        {
                            vConnstringOLAP = vConnstringOLAP + ";Initial Catalog=" + vDataBaseAna;
                        }

                        vADOMDconn = new AdomdConnection(vConnstringOLAP);
                        vADOMDconn.Open();

                        // For example a server version "10.50.1600.1" gives "10", while
                        // "9.00.5000.00" gives "9." and leaves the field null; a version shorter
                        // than two characters would throw and be reported as a connection problem.
                        if (vADOMDconn.ServerVersion.Substring(0, 2) == "10")
                        {
                            vSQLServerVersion = "10";
                        }
                        else
                        {
                            vSQLServerVersion = null;
                        }

                        bRes = true;
                    }
                    catch (Exception ex)
                    {
                        // The same debug-or-send reporting pattern is repeated in each catch block
                        // of this class.
                        if (vDebugMode)
                        {
                            MessageBox.Show("Analysis server connection problem:\n" + ex.Message
                                          + "\nConnection string: " + vConnstringOLAP);
                        }
                        else
                        {
                            SendErrorMessage("Analysis server connection problem:\n" + ex.Message
                                          + "\nConnection string: " + vConnstringOLAP);
                        }

                    }
                }
                else
                {
                    if (vDebugMode)
                    {
                        MessageBox.Show("Analysis server name missing: " + vServerAna);
                    }
                    else
                    {
                        SendErrorMessage("Analysis server name missing: " + vServerAna);
                    }
                }
            

            return bRes;
        }

        /// <summary>
        /// Opens a new Oracle session and points it at the schema from args[5]; returns false after
        /// reporting the error when opening or the ALTER SESSION fails.
        /// </summary>
        bool ConnectSQL()
        {
            bool bRes = false;

            try
            {
                // The previous connection is closed before being replaced, so any open reader on
                // it can no longer be used.
                if (vOraConn != null) vOraConn.Close();
                vOraConn = new OracleConnection(vConnStringSQL);
                vOraConn.Open();
                vOraSchemaChanged = false;

                // The ALTER SESSION runs on each new session, as a new session starts in the
                // user's own schema.
                if (!vOraSchemaChanged)
                {
                    // The schema name is concatenated into the statement text, so it is limited to
                    // a letter followed by letters, digits, _, $ or #; a null name is tested as
                    // empty and rejected.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(vDataBaseSQL ?? "", "^[A-Za-z][A-Za-z0-9_$#]*$"))
                        throw new ArgumentException("Invalid schema name: " + vDataBaseSQL);

                    OracleCommand myCmd = new OracleCommand("alter session set current_schema =" + vDataBaseSQL, vOraConn);
                    myCmd.Prepare();
                    myCmd.ExecuteNonQuery();

                    vOraSchemaChanged = true;
                }

                bRes = true;
            }
            catch (Exception ex)
            {
                if (vDebugMode)
                {
                    MessageBox.Show("Database server connection problem:\n" + ex.Message);
                }
                else
                {
                    SendErrorMessage("Database server connection problem:\n" + ex.Message);
                }
            }

            return bRes;

        }

        Database GetOlapDatabase()
        {
            // Every call opens a new AMO Server connection, and callers close it through the
            // returned database's Parent. null means no database with that name exists, and the
            // connection is then closed here.
            Microsoft.AnalysisServices.Server theServer = new Microsoft.AnalysisServices.Server();
            theServer.Connect("Data Source=" + vServerAna);

            // Checks the name in the collection before looking it up; both misses disconnect the
            // server and return null.
            if (theServer.Databases.IndexOf(vDataBaseAna) != -1)
            {
                Database oDatabase = theServer.Databases.FindByName(vDataBaseAna);
                if (oDatabase != null)
                {
                    return oDatabase;
                }
                else
                {
                    theServer.Disconnect();
                    return null;
                }
            }
            else
            {
                theServer.Disconnect();
                return null;
            }
        }

        /// <summary>
        /// Reports completion only once the Oracle and Analysis connections have succeeded; if
        /// either fails, the controller receives error text but no ZE_ENDCREATING.
        /// </summary>
        void BuildDataBase()
        {
            OracleCommand myCmd;
            byte[] templateData;
            int    templateCount;
            MemoryStream ms;
            XmlDocument docParam;
            string xmlDef;
            string variableValue;
            XmlNamespaceManager nsmgr;
            XmlNode nodeDatabaseID;
            XmlNode nodeDatabaseName;
            XmlNode nodeDatabase;
            XmlNode nodeDataSource;
            XmlNode nodeDataSources;
            XmlNode nodeConnectionString;

            AdomdCommand myOlapCommand;
            Microsoft.AnalysisServices.Database myDb;

            {
                // Custom models skip the build entirely but still tell the controller that
                // creation ended.
                if (CustomProcess())
                {
                    PostThreadMessage(threadHandle, ZE_ENDCREATING, 0, 0);
                    return;
                }

                if (ConnectSQL())
                {
                    // Counts stored template rows; with none, the controller receives
                    // ZE_ERROR_CONN_OLAPDEFINITION instead of an end message.
                    myCmd = new OracleCommand("SELECT COUNT(anCode) AS Nmb FROM tZE_AnlyOlapAmoObjects", vOraConn);
                    myCmd.Prepare();
                    templateCount = Convert.ToInt32(myCmd.ExecuteScalar());

                    if (templateCount > 0)
                    {
                        // Connects without a catalog because the target database may not exist yet
                        // or is about to be deleted.
                        if (ConnectA(false))
                        {
                            try
                            {
                                // If no row has this name, ExecuteScalar returns null and
                                // templateData.Length throws. The outer catch reports this, and
                                // ZE_ENDCREATING is still posted.
                                myCmd = new OracleCommand("SELECT acDataBaseData FROM tZE_AnlyOlapAmoObjects WHERE acDataBaseName=:datab", vOraConn);
                                myCmd.Parameters.Add(":datab", "ZenrilinOlapDefaultMSORA");
                                myCmd.Prepare(); 

                                templateData = (byte[])myCmd.ExecuteScalar();

                                // The blob is copied into a memory stream and rewound before
                                // loading, since Load reads from the current position.
                                ms = new MemoryStream();
                                ms.Write(templateData, 0, templateData.Length);

                                XmlDocument docTemplate = new XmlDocument();
                                // With no resolver, external entities or DTDs named in the
                                // template are not fetched while loading.
                                docTemplate.XmlResolver = null;

                                docParam = new XmlDocument();
                                docParam.XmlResolver = null;

                                ms.Position = 0;
                                docTemplate.Load(ms);
                                ms.Close();

                                string defaultName = "ZenrilinOlapDefaultMSORA";

                                // The template is rewritten as raw text, so each replacement also
                                // hits any matching substring inside longer names and attribute
                                // values.
                                xmlDef = docTemplate.OuterXml;

                                string templateSchemaName = "TELBEVIADEMO55";
                                // Both the suffixed form and the bare form of the template schema
                                // name are replaced with the target Oracle schema.
                                xmlDef = xmlDef.Replace(templateSchemaName + "_", vDataBaseSQL + "_");
                                xmlDef = xmlDef.Replace(templateSchemaName, vDataBaseSQL);


                                // The template's default database name is replaced everywhere with
                                // the Analysis database name from the arguments.
                                xmlDef = xmlDef.Replace(defaultName, vDataBaseAna);

                                // Each placeholder is replaced by its caption from GetVarValue,
                                // which reconnects to Oracle on every call; a caption containing a
                                // later placeholder name would also be rewritten by the later
                                // replace, and a caption with < or & makes LoadXml below throw.
                                variableValue = GetVarValue("dmAcct");
                                xmlDef = xmlDef.Replace("dmAcct", variableValue);

                                variableValue = GetVarValue("dmCostDrv");
                                xmlDef = xmlDef.Replace("dmCostDrv", variableValue);

                                variableValue = GetVarValue("dmDept");
                                xmlDef = xmlDef.Replace("dmDept", variableValue);

                                variableValue = GetVarValue("dmPartner");
                                xmlDef = xmlDef.Replace("dmPartner", variableValue);

                                variableValue = GetVarValue("dmTime");
                                xmlDef = xmlDef.Replace("dmTime", variableValue);

                                variableValue = GetVarValue("dmTypePart");
                                xmlDef = xmlDef.Replace("dmTypePart", variableValue);

                                variableValue = GetVarValue("dmDocType");
                                xmlDef = xmlDef.Replace("dmDocType", variableValue);

                                variableValue = GetVarValue("dmSubject");
                                xmlDef = xmlDef.Replace("dmSubject", variableValue);

                                variableValue = GetVarValue("dmClerk");
                                xmlDef = xmlDef.Replace("dmClerk", variableValue);

                                variableValue = GetVarValue("dmItem");
                                xmlDef = xmlDef.Replace("dmItem", variableValue);

                                variableValue = GetVarValue("dmSupplier");
                                xmlDef = xmlDef.Replace("dmSupplier", variableValue);

                                variableValue = GetVarValue("dmWarehouse");
                                xmlDef = xmlDef.Replace("dmWarehouse", variableValue);

                                variableValue = GetVarValue("dmBuyer");
                                xmlDef = xmlDef.Replace("dmBuyer", variableValue);

                                variableValue = GetVarValue("dmSalesCostDrv");
                                xmlDef = xmlDef.Replace("dmSalesCostDrv", variableValue);

                                variableValue = GetVarValue("dmSalesPayMet");
                                xmlDef = xmlDef.Replace("dmSalesPayMet", variableValue);

                                variableValue = GetVarValue("dmSalesPrimSupp");
                                xmlDef = xmlDef.Replace("dmSalesPrimSupp", variableValue);

                                variableValue = GetVarValue("dmAge");
                                xmlDef = xmlDef.Replace("dmAge", variableValue);

                                variableValue = GetVarValue("dmEducation");
                                xmlDef = xmlDef.Replace("dmEducation", variableValue);

                                variableValue = GetVarValue("dmJob");
                                xmlDef = xmlDef.Replace("dmJob", variableValue);

                                variableValue = GetVarValue("dmSex");
                                xmlDef = xmlDef.Replace("dmSex", variableValue);

                                variableValue = GetVarValue("dmWorker");
                                xmlDef = xmlDef.Replace("dmWorker", variableValue);

                                variableValue = GetVarValue("dmMatOper");
                                xmlDef = xmlDef.Replace("dmMatOper", variableValue);

                                variableValue = GetVarValue("dmResurs");
                                xmlDef = xmlDef.Replace("dmResurs", variableValue);

                                variableValue = GetVarValue("dmResurs");
                                xmlDef = xmlDef.Replace("dmResurs", variableValue);

                                variableValue = GetVarValue("dmPlan");
                                xmlDef = xmlDef.Replace("dmPlan", variableValue);

                                // Parsing the rewritten text checks that the substitutions left
                                // well-formed XML; a failure lands in the outer catch.
                                docParam.LoadXml(xmlDef);

                                nsmgr = new XmlNamespaceManager(docParam.NameTable);
                                // The prefix "t" maps to the Analysis Services engine namespace so
                                // the XPath queries below match the ASSL elements.
                                nsmgr.AddNamespace("t", "http://schemas.microsoft.com/analysisservices/2003/engine");

                                nodeDatabaseID = docTemplate.SelectSingleNode("/t:Create", nsmgr).LastChild.LastChild;
                                nodeDatabaseID.SelectSingleNode("t:ID", nsmgr).InnerText = vDataBaseAna;

                                nodeDatabaseName = docTemplate.SelectSingleNode("/t:Create", nsmgr).LastChild.LastChild;
                                nodeDatabaseName.SelectSingleNode("t:Name", nsmgr).InnerText = vDataBaseAna;

                                // The database definition is taken as the last child of the last
                                // child of the Create root, and its first DataSource element gets
                                // the new connection string.
                                nodeDatabase = docParam.SelectSingleNode("/t:Create", nsmgr).LastChild.LastChild;
                                nodeDataSources = nodeDatabase.SelectSingleNode("t:DataSources", nsmgr);
                                nodeDataSource = nodeDataSources.SelectSingleNode("t:DataSource", nsmgr);

                                // Must run before the old database is deleted, because it reads
                                // the connection string from that database.
                                SetConnectionString();

                                nodeConnectionString = nodeDataSource.SelectSingleNode("t:ConnectionString", nsmgr);

                                // An existing connection string is kept and only a password
                                // placeholder is appended; otherwise one is built with the Oracle
                                // schema as user id.
                                if (vOldSQLConnString != null)
                                    nodeConnectionString.InnerText = vOldSQLConnString + ";Password=<password>";
                                else
                                    nodeConnectionString.InnerText = "Provider=OraOLEDB.Oracle.1;Persist Security Info=True;Data Source=" +
                                                                     vServerSQL +";User ID=" + 
                                                                     vDataBaseSQL + ";Password=<password>"; 

                                // Also must precede the delete: it copies the old database's roles
                                // and permissions into roleList for DeleteCubes to reapply.
                                SaveSecurityCollection();

                                myOlapCommand = new AdomdCommand();

                                try
                                {
                                    myOlapCommand.Connection = vADOMDconn;

                                    // The AMO lookup only tests for existence; its connection is
                                    // closed at once and the delete runs as XMLA over ADOMD.
                                    myDb = GetOlapDatabase();

                                    if (myDb != null)
                                    {
                                        myDb.Parent.Disconnect();
                                        myOlapCommand.CommandType = System.Data.CommandType.Text;
                                        // The database name goes into the XMLA text unescaped, so
                                        // it must not contain XML markup characters.
                                        myOlapCommand.CommandText = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID></Object></Delete>";
                                        myOlapCommand.ExecuteNonQuery();
                                    }

                                    myOlapCommand.CommandType = System.Data.CommandType.Text;
                                    // Sends the whole rewritten Create document as a single XMLA
                                    // command.
                                    myOlapCommand.CommandText = docParam.OuterXml;
                                    myOlapCommand.ExecuteNonQuery();
                                }
                                finally
                                {
                                    // vADOMDconn is closed and dropped here, and later steps open
                                    // their own connection through ConnectA.
                                    vADOMDconn.Close();
                                    vADOMDconn = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (vDebugMode)
                                {
                                    MessageBox.Show("Error creating analysis database:\n" + ex.Message);
                                }
                                else
                                {
                                    SendErrorMessage("Error creating analysis database:\n" + ex.Message);
                                }
                            }
                            finally
                            {
                                // Posted whether the create succeeded or failed, once both
                                // connections were open.
                                PostThreadMessage(threadHandle, ZE_ENDCREATING, 0, 0);
                            }
                        }
                    }
                    else
                    {
                        PostThreadMessage(threadHandle, ZE_ERROR_CONN_OLAPDEFINITION, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Clears roleList and refills it from the current database's roles; when the database does
        /// not exist the list stays empty and LoadSecurityCollection adds nothing.
        /// </summary>
        void SaveSecurityCollection()
        {
            Database myDatabase;
            Microsoft.AnalysisServices.CubeCollection myCollectionAsCubes;

            try
            {
                roleList.Clear();

                myDatabase = GetOlapDatabase();
                if (myDatabase != null)
                {
                     myCollectionAsCubes = myDatabase.Cubes;

                    // One entry is added per role, whether or not any permission is found for it.
                    foreach (Microsoft.AnalysisServices.Role aRole in myDatabase.Roles)
                    {
                        UserSecurityRoles schemaObject = new UserSecurityRoles();
                        schemaObject.MyRoleId = aRole.ID;
                        schemaObject.MyRoleName = aRole.Name;
                        schemaObject.MyRoleDesc = aRole.Description;

                        // The old database's AMO objects are stored as they are.
                        // LoadSecurityCollection attaches copies of them to the new database
                        // after resetting their RoleID.
                        schemaObject.MyRoleMemberCollection = aRole.Members;

                        // A role with Administer set on its database permission skips the data
                        // source, cube and dimension captures below, since only its database
                        // permission is reapplied.
                        Microsoft.AnalysisServices.DatabasePermission aDatabasePermission = myDatabase.DatabasePermissions.FindByRole(aRole.ID);
                        if (aDatabasePermission != null)
                        {
                            schemaObject.MyDatabasePermission = aDatabasePermission;
                            schemaObject.MyAdminister = aDatabasePermission.Administer;
                        }

                        if (!schemaObject.MyAdminister)
                        {
                            // Only the first data source of the database is read, matching the
                            // single data source that LoadSecurityCollection writes to.
                            Microsoft.AnalysisServices.DataSourcePermission aDataSourcePermission = myDatabase.DataSources[0].DataSourcePermissions.FindByRole(aRole.ID);
                            if (aDataSourcePermission != null)
                            {
                                schemaObject.MyDataSourcePermission = aDataSourcePermission;
                            }

                            // Cube permissions are stored under the cube name, and dimension
                            // permissions are stored once per cube that uses the dimension, with
                            // the cube and cube-dimension names used later for matching.
                            foreach (Microsoft.AnalysisServices.Cube aCube in myCollectionAsCubes)
                            {
                                Microsoft.AnalysisServices.CubePermission aCubePermission = aCube.CubePermissions.FindByRole(aRole.ID);

                                if (aCubePermission != null)
                                {
                                    schemaObject.myListCubePermissionCollection.Add(aCube.Name, aCubePermission);
                                }

                                foreach (Microsoft.AnalysisServices.CubeDimension onDimension in aCube.Dimensions)
                                {
                                    Microsoft.AnalysisServices.DimensionPermission aDimensionPermission = onDimension.Dimension.DimensionPermissions.FindByRole(aRole.ID);
                                    if (aDimensionPermission != null)
                                    {
                                        UserDimensionPermission aUserDimensionPermission = new UserDimensionPermission();
                                        aUserDimensionPermission.MyCubeName = aCube.Name;
                                        aUserDimensionPermission.MyDimensionName = onDimension.Name;
                                        aUserDimensionPermission.MyDimensionPermission = aDimensionPermission;

                                        schemaObject.myListDimensionPermission.Add(aUserDimensionPermission);
                                    }
                                }
                            }
                        }

                        roleList.Add(schemaObject);
                    }

                    // The server is disconnected after reading; the stored objects are only read
                    // and cloned afterwards.
                    Microsoft.AnalysisServices.Server theServer = myDatabase.Parent;
                    theServer.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (vDebugMode)
                {
                    MessageBox.Show("Error reading Roles and permission for roles:\n" + ex.Message);
                }
                else
                {
                    SendErrorMessage("Error reading Roles and permission for roles:\n" + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Recreates each saved role on the rebuilt database, then reattaches clones of its saved
        /// member and permission objects; Update calls send each change to the server as it is
        /// made.
        /// </summary>
        void LoadSecurityCollection()
        {
            Database myDatabase;

            int i;
            Microsoft.AnalysisServices.Server theServer;

            try
            {
                myDatabase = GetOlapDatabase();

                if (myDatabase != null)
                {
                    // The order follows roleList, which keeps the order the old database listed
                    // its roles.
                    for (i = 0; i < roleList.Count; i++)
                    {
                        // The role keeps its old ID, so the saved permissions can be pointed at it
                        // by setting RoleID.
                        Microsoft.AnalysisServices.Role aRole = new Microsoft.AnalysisServices.Role(roleList[i].MyRoleName, roleList[i].MyRoleId);
                        
                        myDatabase.Roles.Add(aRole);
                        aRole.Description = roleList[i].MyRoleDesc;
                        // The role must exist on the server before members and permissions that
                        // refer to it are updated.
                        aRole.Update();

                        // Members are cloned because the saved collection still belongs to the old
                        // role object, and each addition is sent with its own Update.
                        foreach (Microsoft.AnalysisServices.RoleMember member in roleList[i].MyRoleMemberCollection)
                        {
                            aRole.Members.Add(member.Clone());
                            aRole.Update();
                        }

                        if (roleList[i].MyDatabasePermission != null)
                        {
                            Microsoft.AnalysisServices.DatabasePermission tmpDatabasePermission = roleList[i].MyDatabasePermission.Clone();

                            // The saved permission object still belongs to the dropped database,
                            // so a copy of it is attached to the new parent, its RoleID set to the
                            // recreated role's ID.
                            tmpDatabasePermission.RoleID = roleList[i].MyRoleId;

                            myDatabase.DatabasePermissions.Add(tmpDatabasePermission);
                            tmpDatabasePermission.Update();
                        }

                        // Administering roles get only the database permission, matching what
                        // SaveSecurityCollection captured.
                        if (!roleList[i].MyAdminister)
                        {
                            if (roleList[i].MyDataSourcePermission != null)
                            {
                                Microsoft.AnalysisServices.DataSourcePermission tmpDataSourcePermission = roleList[i].MyDataSourcePermission.Clone();

                                tmpDataSourcePermission.RoleID = roleList[i].MyRoleId;

                                // Written to the first data source, the same index it was read
                                // from.
                                myDatabase.DataSources[0].DataSourcePermissions.Add(tmpDataSourcePermission);
                                tmpDataSourcePermission.Update();
                            }

                            Microsoft.AnalysisServices.CubeCollection myCollectionAsCubes = myDatabase.Cubes;

                            foreach (Microsoft.AnalysisServices.Cube aCube in myCollectionAsCubes)
                            {
                               // Cubes are matched by name, so a cube missing from the rebuilt
                               // database leaves its saved permission unused.
                               if (roleList[i].myListCubePermissionCollection.ContainsKey(aCube.Name))
                                {
                                    Microsoft.AnalysisServices.CubePermission tmpCubePermission = roleList[i].myListCubePermissionCollection[aCube.Name].Clone();

                                    tmpCubePermission.RoleID = roleList[i].MyRoleId;

                                    aCube.CubePermissions.Add(tmpCubePermission);
                                    tmpCubePermission.Update();
                                }

                                // Each saved dimension permission is tried against every cube
                                // dimension; the FindByRole check stops a second copy from being
                                // added to a database dimension shared by several cubes.
                                foreach (Microsoft.AnalysisServices.CubeDimension aDimension in aCube.Dimensions)
                                {
                                    for (int k = 0; k < roleList[i].myListDimensionPermission.Count; k++)
                                    {
                                        // The match uses the cube name and cube-dimension name
                                        // recorded in SaveSecurityCollection. A dimension used by
                                        // several cubes gets the permission from the first of them.
                                        if ((roleList[i].myListDimensionPermission[k].MyCubeName == aCube.Name) &&
                                            (roleList[i].myListDimensionPermission[k].MyDimensionName == aDimension.Name) &&
                                            (aDimension.Dimension.DimensionPermissions.FindByRole(aRole.ID) == null))
                                        {
                                            Microsoft.AnalysisServices.DimensionPermission tmpDimensionPermission = roleList[i].myListDimensionPermission[k].MyDimensionPermission.Clone();
                                            tmpDimensionPermission.RoleID = aRole.ID;

                                            aDimension.Dimension.DimensionPermissions.Add(tmpDimensionPermission);
                                            tmpDimensionPermission.Update();

                                            // The dimension and cube are updated after each added
                                            // permission so the server holds the change before the
                                            // next match.
                                            aDimension.Dimension.Update();
                                            aCube.Update();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    theServer = myDatabase.Parent;
                    theServer.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (vDebugMode)
                {
                    MessageBox.Show("Error setting-up roles and permissions for roles:\n" + ex.Message);
                }
                else
                {
                    SendErrorMessage("Error setting-up roles and permissions for roles:\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the connection string of the existing database's data source into
        /// vOldSQLConnString; the lookup is by the Analysis database name, and a missing data
        /// source throws and is reported, leaving the field null.
        /// </summary>
        void SetConnectionString()
        {
            Database myDatabase;
            Microsoft.AnalysisServices.DataSource myDataSource;

            Microsoft.AnalysisServices.Server theServer;

            try
            {
                // Reset first so a missing database leads BuildDataBase to build the default
                // connection string.
                vOldSQLConnString = null;

                myDatabase = GetOlapDatabase();

                if (myDatabase != null)
                {
                    myDataSource = myDatabase.DataSources.FindByName(vDataBaseAna);
                    vOldSQLConnString = myDataSource.ConnectionString;

                    theServer = myDatabase.Parent;
                    theServer.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (vDebugMode)
                {
                    MessageBox.Show("Saving old connection string error :\n" + ex.Message);
                }
                else
                {
                    SendErrorMessage("Saving old connection string error :\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the localized caption for a placeholder name, or "No_translation" when Oracle
        /// cannot be reached or no non-empty caption exists.
        /// </summary>
        string GetVarValue(string aVariable)
        {
            string responseVar = "No_translation";
            string tmpStr;
            OracleCommand myCmd;
           
            // Each call opens a fresh Oracle session, so the substitution loop in BuildDataBase
            // reconnects once per placeholder.
            if (ConnectSQL())
            {
                // The language comes from a subquery; more than one row in the system parameter
                // table makes the query fail.
                myCmd = new OracleCommand("SELECT acCaption FROM tZE_AnlyCaptions WHERE acVarName=:var AND acLangId=(SELECT acLocalization FROM tPA_SysParamSys)", vOraConn);
                myCmd.Parameters.Add(":var", aVariable);
                myCmd.Prepare();

                // A DBNull or missing row becomes null through the as-cast, which keeps the
                // fallback text.
                tmpStr = myCmd.ExecuteScalar() as string;

                if (!string.IsNullOrEmpty(tmpStr))
                    responseVar = tmpStr;
            }

             return responseVar;

        }

        /// <summary>
        /// Needs the database catalog on the connection; when ConnectA fails, no reply is posted
        /// and only the error text reaches the controller.
        /// </summary>
        void ProcessDataBase()
        {
            bool customProcess;

            string xmlAnalysisProcess;
            AdomdCommand myOlapCommand;
            Database myDatabase;
            if (ConnectA(true))
            {
                if (vADOMDconn.State == System.Data.ConnectionState.Open)
                {
                    // A non-custom model has its excluded dimensions dropped before processing, so
                    // the ProcessFull runs on the trimmed database.
                    customProcess = CustomProcess();

                    if (!customProcess) // It's default 6 cube solution, so we remove excluded dimensions
                    { 
                        RemoveDimensions();
                    }

                    // Existence check only; the AMO connection is closed before processing over
                    // ADOMD.
                    myDatabase = GetOlapDatabase();
                    if (myDatabase != null)
                    {
                        myDatabase.Parent.Disconnect();
                        try
                        {
                            // ProcessFull rebuilds all objects of the database; UseExisting makes
                            // processing use writeback tables that already exist instead of
                            // creating them.
                            xmlAnalysisProcess = "<Process xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna +
                                                 "</DatabaseID></Object><Type>ProcessFull</Type><WriteBackTableCreation>UseExisting</WriteBackTableCreation></Process>";

                            myOlapCommand = new AdomdCommand(xmlAnalysisProcess, vADOMDconn);
                            myOlapCommand.CommandType = System.Data.CommandType.Text;

                            myOlapCommand.ExecuteNonQuery();

                            // Custom models have their metadata recorded in Oracle only after
                            // processing succeeded; an error there is reported by the catch below.
                            if (customProcess)
                            {
                                CheckForCustomDataTables();
                            }
                        }
                        catch (Exception ex)
                        {
                            if (vDebugMode)
                            {
                                MessageBox.Show("Error full processing analysis database:\n" + ex.Message);
                            }
                            else
                            {
                                SendErrorMessage("Error full processing analysis database:\n" + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // This path sends the error text even in debug mode and replies
                        // ZE_PROCESS_NOK instead of the end message.
                        SendErrorMessage("Database '" + vDataBaseAna + "' does not exists on server.");
                        PostThreadMessage(threadHandle, ZE_PROCESS_NOK, 0, 0);
                        return;
                    }

                    // Sent after both success and a caught processing error.
                    PostThreadMessage(threadHandle, ZE_ENDPROCESSING, 0, 0);
                }
            }
        }

        bool CheckForNetInstalled()
        {
            return true;
        }

        bool CheckForADOMDInstalled()
        {
            return true;

        }

        /// <summary>
        /// Reads the custom-processing flag; an unreachable Oracle server, a missing row or a null
        /// column all count as not custom.
        /// </summary>
        bool CustomProcess()
        {
            string tmpOLAPCustomModel = "0";

            if (ConnectSQL())
            {
                // NVL turns a null setting into '0', and only the string "1" selects custom
                // processing.
                OracleCommand myCmd = new OracleCommand("SELECT NVL(acOLAPProcessCustom, '0') acOLAPProcessCustom FROM tZE_AnlyParameters", vOraConn);
                myCmd.Prepare();

                tmpOLAPCustomModel = Convert.ToString(myCmd.ExecuteScalar());
            }

            return tmpOLAPCustomModel == "1";
        }

        /// <summary>
        /// Sends the text to the controller window and waits until it has been handled.
        /// </summary>
        void SendErrorMessage(String errText)
        {
            // The ANSI byte count is used because lpData is marshalled as an ANSI string.
            byte[] errBytes = System.Text.Encoding.Default.GetBytes(errText); 

            COPYDATASTRUCT cds;

            cds.dwData = (IntPtr)100;
            cds.lpData = errText;
            // One byte is added for the terminating null that the marshalled string carries.
            cds.cbData = errBytes.Length + 1;

            SendMessage(windowHandle, WM_COPYDATA, 0, ref cds); 
        }

        /// <summary>
        /// Reapplies the saved security first, then deletes default cubes chosen by the anClassif
        /// setting; custom models skip both and only report success.
        /// </summary>
        void DeleteCubes()
        {
            string xmlAnalysisDC;
            OracleCommand myCmd;
            int doClassif;
            AdomdCommand myOlapCommand;
            AdomdCommand myOlapCommand2;
            AdomdCommand myOlapCommand3;
            AdomdCommand myOlapCommand4;
            AdomdCommand myOlapCommand5;
            AdomdCommand myOlapCommand6;

            if (CustomProcess())
            {
                PostThreadMessage(threadHandle, ZE_DELETE_CUBES_OK, 0, 0);
                return;
            }

            // Runs before any connection check, so the saved roles are restored even when the
            // later Oracle or Analysis connection fails.
            LoadSecurityCollection();

            if (ConnectSQL() && ConnectA(true))
            {
                // NVL treats a missing setting as 0, the branch that deletes all six listed cubes.
                myCmd = new OracleCommand("SELECT NVL(anClassif,0) anClassif FROM tZE_AnlyParameters", vOraConn);
                myCmd.Prepare();
                doClassif = Convert.ToInt32(myCmd.ExecuteScalar());

                try
                {
                    // Value 0 deletes Purchase2, Sales2, Stock2, PurchaseS, SalesS and StockS, 1
                    // deletes only the three S cubes, and 2 deletes the three 2 cubes plus
                    // Purchase, Sales and Stock; any other value deletes nothing and posts no
                    // reply.
                    if (doClassif == 0) 
                    {
                        // The deletes run one by one, so a failure leaves earlier cubes deleted,
                        // skips the OK reply and reports the error.
                        xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Purchase2</CubeID></Object></Delete>";
                        myOlapCommand = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                        myOlapCommand.CommandType = System.Data.CommandType.Text;
                        myOlapCommand.ExecuteNonQuery();


                        xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Sales2</CubeID></Object></Delete>";
                        myOlapCommand2 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                        myOlapCommand2.CommandType = System.Data.CommandType.Text;
                        myOlapCommand2.ExecuteNonQuery();



                        xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Stock2</CubeID></Object></Delete>";
                        myOlapCommand3 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                        myOlapCommand3.CommandType = System.Data.CommandType.Text;
                        myOlapCommand3.ExecuteNonQuery();



                        xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>PurchaseS</CubeID></Object></Delete>";
                        myOlapCommand4 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                        myOlapCommand4.CommandType = System.Data.CommandType.Text;
                        myOlapCommand4.ExecuteNonQuery();



                        xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>SalesS</CubeID></Object></Delete>";
                        myOlapCommand5 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                        myOlapCommand5.CommandType = System.Data.CommandType.Text;
                        myOlapCommand5.ExecuteNonQuery();



                        xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>StockS</CubeID></Object></Delete>";
                        myOlapCommand6 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                        myOlapCommand6.CommandType = System.Data.CommandType.Text;
                        myOlapCommand6.ExecuteNonQuery();



                        PostThreadMessage(threadHandle, ZE_DELETE_CUBES_OK, 0, 0);




                    }
                    else
                        if (doClassif == 1)
                        {
                            xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>PurchaseS</CubeID></Object></Delete>";
                            myOlapCommand = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                            myOlapCommand.CommandType = System.Data.CommandType.Text;
                            myOlapCommand.ExecuteNonQuery();



                            xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>SalesS</CubeID></Object></Delete>";
                            myOlapCommand2 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                            myOlapCommand2.CommandType = System.Data.CommandType.Text;
                            myOlapCommand2.ExecuteNonQuery();



                            xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>StockS</CubeID></Object></Delete>";
                            myOlapCommand3 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                            myOlapCommand3.CommandType = System.Data.CommandType.Text;
                            myOlapCommand3.ExecuteNonQuery();





                            PostThreadMessage(threadHandle, ZE_DELETE_CUBES_OK, 0, 0);


                        }
                        else 
                            if (doClassif == 2)
                            {

                                xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Purchase2</CubeID></Object></Delete>";
                                myOlapCommand = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                                myOlapCommand.CommandType = System.Data.CommandType.Text;
                                myOlapCommand.ExecuteNonQuery();




                                xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Sales2</CubeID></Object></Delete>";
                                myOlapCommand2 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                                myOlapCommand2.CommandType = System.Data.CommandType.Text;
                                myOlapCommand2.ExecuteNonQuery();




                                xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Stock2</CubeID></Object></Delete>";
                                myOlapCommand3 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                                myOlapCommand3.CommandType = System.Data.CommandType.Text;
                                myOlapCommand3.ExecuteNonQuery();




                                xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Purchase</CubeID></Object></Delete>";
                                myOlapCommand4 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                                myOlapCommand4.CommandType = System.Data.CommandType.Text;
                                myOlapCommand4.ExecuteNonQuery();


                                xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Sales</CubeID></Object></Delete>";
                                myOlapCommand5 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                                myOlapCommand5.CommandType = System.Data.CommandType.Text;
                                myOlapCommand5.ExecuteNonQuery();



                                xmlAnalysisDC = "<Delete xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>" + vDataBaseAna + "</DatabaseID><CubeID>Stock</CubeID></Object></Delete>";
                                myOlapCommand6 = new AdomdCommand(xmlAnalysisDC, vADOMDconn);
                                myOlapCommand6.CommandType = System.Data.CommandType.Text;
                                myOlapCommand6.ExecuteNonQuery();


                                PostThreadMessage(threadHandle, ZE_DELETE_CUBES_OK, 0, 0);


                            }

                }
                catch (Exception ex)
                {
                    if (vDebugMode)
                    {
                        MessageBox.Show("Error deleting default cubes:\n" + ex.Message);
                    }
                    else
                    {
                        SendErrorMessage("Error deleting default cubes:\n" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the three steps in the same order the controller requests them; each step still
        /// posts its replies to the controller thread.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            BuildDataBase();
            DeleteCubes();
            ProcessDataBase();

        }

        /// <summary>
        /// Adds a label five pixels below the button when debug mode is on.
        /// </summary>
        private void mainForm_Shown(object sender, EventArgs e)
        {
            if (vDebugMode)
            {
                Label tmpLbl = new Label();

                tmpLbl.Text = "Debug mode ON";
                tmpLbl.Top = button1.Top + button1.Height + 5;
                tmpLbl.Left = button1.Left;

                this.Controls.Add(tmpLbl);
            }
        }

        /// <summary>
        /// Drops the database dimensions behind each cube dimension listed as excluded for this
        /// server and database; rows naming an unknown cube or dimension are passed over.
        /// </summary>
        void RemoveDimensions()
        {
            Database myDatabase;

            OracleCommand myCmd;
            OracleDataReader myRdr;
            Microsoft.AnalysisServices.Cube myCube;
            Microsoft.AnalysisServices.CubeDimension anDim;

            string dimId;
            Microsoft.AnalysisServices.Dimension myDim;

            Microsoft.AnalysisServices.Server theServer;

            try
            {
                myDatabase = GetOlapDatabase();

                if (myDatabase != null)
                {
                    // The returned flag is not tested; the query below needs vOraConn to be open.
                    ConnectSQL();

                    myCmd = new OracleCommand("SELECT acDimensionName, acCubeName FROM tZE_AnlyOlapDimExclude WHERE acServerName=:srv AND acDataBaseName=:dtb AND acExclude=:ex", vOraConn);

                    myCmd.Parameters.Add(":srv", vServerAna);
                    myCmd.Parameters.Add(":dtv", vDataBaseAna);
                    myCmd.Parameters.Add(":ex", "1");

                    myCmd.Prepare();

                    myRdr = myCmd.ExecuteReader();

                    // The reader stays open while dimensions are dropped, so the loop must not
                    // call anything that replaces vOraConn.
                    while (myRdr.Read())
                    {
                        myCube = myDatabase.Cubes.FindByName((string)myRdr["acCubeName"]);

                        if (myCube != null)
                        {
                            // Cube dimensions are found by name and then resolved through
                            // DimensionID to the shared database dimension.
                            anDim = myCube.Dimensions.FindByName((string)myRdr["acDimensionName"]);

                            if (null != anDim)
                            {
                                dimId = anDim.DimensionID;

                                if (anDim != null)
                                {
                                    myDim = myDatabase.Dimensions.Find(dimId);

                                    if (myDim != null)
                                    {
                                        // IgnoreFailures is passed to the drop so failures are
                                        // ignored rather than stopping the loop.
                                        myDim.Drop(DropOptions.IgnoreFailures);
                                    }
                                }
                            }
                        }
                    }

                    myRdr.Close();

                    // The server is disconnected only on the success path; an exception goes
                    // straight to the catch.
                    theServer = myDatabase.Parent;
                    theServer.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (vDebugMode)
                {
                    MessageBox.Show("Error removing dimension :\n" + ex.Message);
                }
                else
                {
                    SendErrorMessage("Error removing dimension :\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes one row per measure of every measure group in the cube, each with an id one above
        /// the current maximum.
        /// </summary>
        void InsertCubeMeasures(Microsoft.AnalysisServices.Cube aCube)
        {
            OracleCommand myCmd;
            foreach (Microsoft.AnalysisServices.MeasureGroup aMeasureGroup in aCube.MeasureGroups)
            {
                foreach (Microsoft.AnalysisServices.Measure aMeasure in aMeasureGroup.Measures)
                {
                    // The id is computed and the row inserted inside one anonymous PL/SQL block,
                    // so each measure costs one round trip.
                    myCmd = new OracleCommand(
                                              "DECLARE\n" +
                                              "  vId NUMBER(9,0);\n" +
                                              "BEGIN\n" +
                                              "  SELECT NVL(MAX(anId), 0)+1 INTO vId FROM tZE_AnlyOlapCustMeasures; " +
                                              "  INSERT INTO tZE_AnlyOlapCustMeasures(anId, acDataBaseName,acCubeName, acMeasureName)\n" +
                                              "  VALUES(vId, :db, :cb, :measure);\n" +
                                              "END;", vOraConn
                                             );
                    myCmd.Parameters.Add(":db", vDataBaseAna);
                    myCmd.Parameters.Add(":cb", aCube.Name);
                    myCmd.Parameters.Add(":measure", aMeasure.Name);
                    myCmd.Prepare();
                    myCmd.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Replaces the Oracle record of cube levels and measures with the current state of the
        /// processed database; it has no catch, so errors propagate to the caller's catch in
        /// ProcessDataBase.
        /// </summary>
        void CheckForCustomDataTables()
        {
            OracleCommand myOraCommand;
            Database myDatabase;
            string columnTableName;
            string columnName;
            int   lvlId;
            Microsoft.AnalysisServices.Server theServer;
            if (ConnectSQL())
            {
                // Both tables are emptied before refilling; if ConnectSQL fails, the truncates are
                // skipped and the inserts below run against whatever vOraConn holds.
                myOraCommand = new OracleCommand("TRUNCATE TABLE tZE_AnlyOlapCustObjects", vOraConn);
                myOraCommand.ExecuteNonQuery();

                myOraCommand.CommandText = "TRUNCATE TABLE tZE_AnlyOlapCustMeasures";
                myOraCommand.CommandType = CommandType.Text;
                myOraCommand.ExecuteNonQuery();

            }

            myDatabase = GetOlapDatabase();

            if (myDatabase != null)
            {
                // Measures are inserted per cube, then one row per level of every hierarchy of
                // every cube dimension.
                foreach (Microsoft.AnalysisServices.Cube aCube in myDatabase.Cubes)
                {
                    InsertCubeMeasures(aCube);
                    foreach (Microsoft.AnalysisServices.CubeDimension cDim in aCube.Dimensions)
                    {
                        foreach (Microsoft.AnalysisServices.CubeHierarchy cHier in cDim.Hierarchies)
                        {
                            for (lvlId = 0; lvlId < cHier.Hierarchy.Levels.Count; lvlId++)
                            {
                                // The level's source attribute must have a column binding for its
                                // name column; another binding type makes the cast throw.
                                Microsoft.AnalysisServices.DataItem nameColumn = cHier.Hierarchy.Levels[lvlId].SourceAttribute.NameColumn;
                                columnTableName = ((Microsoft.AnalysisServices.ColumnBinding)nameColumn.Source).TableID;
                                columnName = ((Microsoft.AnalysisServices.ColumnBinding)nameColumn.Source).ColumnID;

                                // Each row first reads the current maximum id and adds one, so an
                                // empty table starts at 1.
                                myOraCommand = new OracleCommand("SELECT NVL(MAX(anId), 0)+1 FROM tZE_AnlyOlapCustObjects", vOraConn);

                                int nextId = Convert.ToInt32(myOraCommand.ExecuteScalar());

                                OracleCommand myInsertCommand = new OracleCommand("INSERT INTO tZE_AnlyOlapCustObjects " +
                                                           " (anId, acDataBaseName, acCubeName, acDimensionID, acDimensionName, acLevelName, acLevelSource, acTableName, acColumnName)" +
                                                            " VALUES " +
                                                           " (:cId, :cDbName, :cCbName, :cDimId, :cDimName, :cLevelName, :cLevelSource, :cTableName, :cColumnName)", vOraConn);
                                myInsertCommand.Parameters.Add(":cId", nextId);
                                
                                myInsertCommand.Parameters.Add(":cDbName", myDatabase.Name);
                                myInsertCommand.Parameters.Add(":cCbName", aCube.Name);
                                // The dimension id and name come from the cube dimension, while
                                // level names come from the database hierarchy.
                                myInsertCommand.Parameters.Add(":cDimId", cHier.Parent.ID);
                                myInsertCommand.Parameters.Add(":cDimName", cHier.Parent.Name);
                                myInsertCommand.Parameters.Add(":cLevelName", cHier.Hierarchy.Levels[lvlId].Name);
                                myInsertCommand.Parameters.Add(":cLevelSource", cHier.Hierarchy.Levels[lvlId].SourceAttribute.ToString());
                                myInsertCommand.Parameters.Add(":cTableName", columnTableName);
                                myInsertCommand.Parameters.Add(":cColumnName", columnName);

                                myInsertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                theServer = myDatabase.Parent;
                theServer.Disconnect();
            }
        }

        /// <summary>
        /// Turns off the Windows Forms check that raises an exception when a control is used from a
        /// thread other than its creator.
        /// </summary>
        private void mainForm_Load(object sender, EventArgs e)
        {
            CheckForIllegalCrossThreadCalls = false; 
        }

        /// <summary>
        /// Standard form disposal: the designer container is disposed with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a single button at the top of a small fixed form, with the Load and
        /// Shown handlers wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(95, 33);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(107, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Process database";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // mainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(306, 95);
            this.Controls.Add(this.button1);
            this.Name = "mainForm";
            this.Text = "MSSAS builder - Pantheon";
            this.Load += new System.EventHandler(this.mainForm_Load);
            this.Shown += new System.EventHandler(this.mainForm_Shown);
            this.ResumeLayout(false);

        }


    }




}
