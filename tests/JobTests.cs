/*
 * Drives the built program end to end: each test runs one or more requests through bin/caller,
 * then checks the reply lines and what was left in SALES.xml or in the MariaDB tables. xUnit
 * builds a new JobTests instance for each test, so the constructor gives every test its own empty
 * server folder and a fresh run of sql/schema.sql. Run assembles the argument line and asserts a
 * clean exit with the handshake line first. Texts and Column read the outcome back from the file
 * and the tables. The last test starts GalnoTro.exe itself and clicks its window instead of
 * posting requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using MySqlConnector;
using Xunit;

namespace GalnoTro.Tests
{
    /// <summary>
    /// Each job runs from the program's real start: the caller stand-in starts GalnoTro.exe under
    /// mono and posts the requests; the schema comes from sql/schema.sql and the analysis server is
    /// a new folder. Needs the MariaDB user and schema GALNO of the README, its schema OTHER and an
    /// X display.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Two levels up from the test binary's folder; bin/caller, bin/GalnoTro.exe and
        /// sql/schema.sql are all found from here.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        /// <summary>
        /// Read once, then replayed by the constructor and by tests that need the template rows
        /// back.
        /// </summary>
        static readonly string Schema = File.ReadAllText(Path.Combine(Root, "sql", "schema.sql"));
        /// <summary>
        /// Passed to the program as is; the create test expects it back as Data
        /// Source=localhost:3306/XE in the data source's connection string.
        /// </summary>
        const string Oracle = "localhost:3306:XE";
        /// <summary>
        /// Used only by the test's own setup and checks, never handed to the program.
        /// </summary>
        const string MariaDb = "Server=localhost;User ID=GALNO;Password=galno;Database=GALNO";
        /// <summary>
        /// A new folder name per instance, so tests don't share a SALES.xml.
        /// </summary>
        readonly string server = Path.Combine(Path.GetTempPath(), "ana-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            // The folder must exist before Run, since a Data Source that is no folder fails as an
            // unreachable server.
            Directory.CreateDirectory(server);
            // Runs the schema script before each test, giving it the tables and rows it then
            // modifies.
            Sql(Schema);
        }

        static void Sql(string text)
        {
            using (MySqlConnection conn = new MySqlConnection(MariaDb))
            {
                conn.Open();
                // The mode is set in the same command as the script so its Oracle-style SQL
                // parses; the whole text goes as one multi-statement batch.
                new MySqlCommand("SET sql_mode=ORACLE; " + text, conn).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of each row as text, in the order the query gives.
        /// </summary>
        static string[] Column(string query)
        {
            using (MySqlConnection conn = new MySqlConnection(MariaDb))
            {
                conn.Open();
                MySqlDataReader reader = new MySqlCommand(query, conn).ExecuteReader();
                var values = new System.Collections.Generic.List<string>();
                while (reader.Read()) values.Add(Convert.ToString(reader[0]));
                return values.ToArray();
            }
        }

        static string Run(string server, string database, string schema, string password, params string[] requests)
        {
            // Arguments in order: server folder, database, Oracle address, schema, login user
            // GALNO, password, 0, then -- and the requests. Each is wrapped in double quotes so an
            // empty server still holds its place; quotes inside a value are not escaped.
            string args = string.Join(" ", new[] { server, database, Oracle, schema, "GALNO", password, "0", "--" }.Concat(requests).Select(a => "\"" + a + "\""));
            Process caller = Process.Start(new ProcessStartInfo(Path.Combine(Root, "bin", "caller"), args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before waiting keeps a full pipe from blocking the child; the
            // 120-second limit therefore starts only once output has closed.
            string output = caller.StandardOutput.ReadToEnd();
            Assert.True(caller.WaitForExit(120000));
            Assert.Equal(0, caller.ExitCode);
            // Every run, even one with no requests, must begin with the handshake line; tests then
            // compare what follows it.
            Assert.StartsWith("ZE_MAKECOMMUNICATION\n", output);
            return output;
        }

        string Run(params string[] requests)
        {
            // Default target: this test's folder, database SALES, schema GALNO and the correct
            // password.
            return Run(server, "SALES", "GALNO", "galno", requests);
        }

        string Stored
        {
            // The database file is named by its ID, so this is the database created under ID
            // SALES.
            get { return Path.Combine(server, "SALES.xml"); }
        }

        string[] Texts(string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Stored);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // Every element of the stored database is in the engine namespace, so XPath needs a
            // bound prefix.
            ns.AddNamespace("t", "http://schemas.microsoft.com/analysisservices/2003/engine");
            // Inner texts in document order, so tests can compare whole sequences.
            return doc.SelectNodes(xpath, ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void StartPostsHandleAndClosesOnRequest()
        {
            // With no requests the handshake is the only line.
            Assert.Equal("ZE_MAKECOMMUNICATION\n", Run());
        }

        [Fact]
        public void FrameworkChecksAnswerOk()
        {
            // One reply line per request, in request order.
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_NET_FRAMEWORK_OK\nZE_ADOMD_FRAMEWORK_OK\n", Run("ZE_CHECK_NET_FRAMEWORK", "ZE_CHECK_ADOMD_FRAMEWORK"));
        }

        [Fact]
        public void ConnectAnalysisServer()
        {
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_CONN_ANA_OK\n", Run("ZE_CONN_ANA"));
        }

        [Fact]
        public void ConnectAnalysisServerFailsForUnknownOrEmptyServer()
        {
            // For an unknown folder, the message carries the connection string the program built,
            // with the MSOLAP.3 provider.
            string unknown = Run(server + "-none", "SALES", "GALNO", "galno", "ZE_CONN_ANA");
            Assert.Contains("error text: Analysis server connection problem:", unknown);
            Assert.Contains("Connection string: Provider=MSOLAP.3;Data Source=" + server + "-none", unknown);
            // An empty server name gives its own message and nothing after it.
            Assert.Equal("ZE_MAKECOMMUNICATION\nerror text: Analysis server name missing: \n", Run("", "SALES", "GALNO", "galno", "ZE_CONN_ANA"));
        }

        [Fact]
        public void ConnectOracleAndSetSchema()
        {
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_CONN_SQL_OK\n", Run("ZE_CONN_SQL"));
        }

        [Fact]
        public void ConnectOracleRefusesBadSchemaNameAndBadLogin()
        {
            // A schema name containing a space is refused with exactly this text.
            Assert.Equal("ZE_MAKECOMMUNICATION\nerror text: Database server connection problem:\nInvalid schema name: GALNO X\n",
                         Run(server, "SALES", "GALNO X", "galno", "ZE_CONN_SQL"));
            string badLogin = Run(server, "SALES", "GALNO", "wrong", "ZE_CONN_SQL");
            // MariaDB's refusal text follows the program's heading line.
            Assert.Contains("error text: Database server connection problem:\nAccess denied", badLogin);
            Assert.DoesNotContain("ZE_CONN_SQL_OK", badLogin);
        }

        [Fact]
        public void CreateBuildsDatabaseFromTemplate()
        {
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\n", Run("ZE_STARTCREATING"));
            // The union yields ID then Name in document order; both equal the database name.
            Assert.Equal(new[] { "SALES", "SALES" }, Texts("/t:Database/t:ID | /t:Database/t:Name"));
            Assert.Equal(new[] { "Time", "Item", "Partner", "Warehouse" }, Texts("/t:Database/t:Dimensions/t:Dimension/t:Name"));
            Assert.All(Texts("//t:TableID"), table => Assert.StartsWith("GALNO_vZE_", table));
            // Nine cubes exist right after creating; ZE_DELETE_CUBES later thins them to three by
            // default.
            Assert.Equal(9, Texts("//t:Cube").Length);
            // The real password galno never reaches the file; the stored string ends in
            // Password=<password>.
            Assert.Equal(new[] { "Provider=OraOLEDB.Oracle.1;Persist Security Info=True;Data Source=localhost:3306/XE;User ID=GALNO;Password=<password>" },
                         Texts("//t:DataSource/t:ConnectionString"));

            // Every session reads the chosen schema, not the user's own.
            Sql("USE OTHER; " + Schema + " USE GALNO; DELETE FROM tZE_AnlyOlapAmoObjects;");
            // GALNO's template rows are now gone, so success here shows the template was read from
            // OTHER; it also runs over the existing SALES.xml.
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\n", Run(server, "SALES", "OTHER", "galno", "ZE_STARTCREATING"));

            // A caption that is NULL gives No_translation.
            Sql("USE OTHER; UPDATE tZE_AnlyCaptions SET acCaption = NULL WHERE acVarName = 'dmTime'; USE GALNO;");
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\n", Run(server, "SALES", "OTHER", "galno", "ZE_STARTCREATING"));
            // Only Time's caption was nulled, so only the first name changes.
            Assert.Equal(new[] { "No_translation", "Item", "Partner", "Warehouse" }, Texts("/t:Database/t:Dimensions/t:Dimension/t:Name"));
        }

        [Fact]
        public void RecreateKeepsConnectionStringAndRestoresRolesBeforeDeletingCubes()
        {
            // Builds a first version so there is a stored file to edit.
            Run("ZE_STARTCREATING");
            XmlDocument old = new XmlDocument();
            old.Load(Stored);
            XmlNamespaceManager ns = new XmlNamespaceManager(old.NameTable);
            ns.AddNamespace("t", "http://schemas.microsoft.com/analysisservices/2003/engine");
            // Gives the database an older connection string, so the run can show recreation keeps
            // it rather than writing a new one.
            old.SelectSingleNode("//t:DataSource/t:ConnectionString", ns).InnerText = "Provider=OraOLEDB.Oracle.1;Data Source=oldhost:1521/ORCL;User ID=OLD;Password=secret";
            old.SelectSingleNode("//t:DataSource", ns).InnerXml += "<DataSourcePermissions><DataSourcePermission><ID>DSP</ID><RoleID>R1</RoleID></DataSourcePermission></DataSourcePermissions>";
            // R1 gets every kind of permission below; R2 gets only a database permission with
            // Administer.
            old.DocumentElement.InnerXml += "<Roles><Role><ID>R1</ID><Name>Readers</Name><Description>Read all</Description><Members><Member><Name>DOMAIN\\ann</Name></Member></Members></Role>"
                                          + "<Role><ID>R2</ID><Name>Admins</Name></Role></Roles><DatabasePermissions><DatabasePermission><ID>DP1</ID><RoleID>R1</RoleID><Read>Allowed</Read></DatabasePermission>"
                                          + "<DatabasePermission><ID>DP2</ID><RoleID>R2</RoleID><Administer>true</Administer></DatabasePermission></DatabasePermissions>";
            old.SelectSingleNode("//t:Cube[t:ID='Sales']", ns).InnerXml += "<CubePermissions><CubePermission><ID>CP</ID><RoleID>R1</RoleID></CubePermission></CubePermissions>";
            old.SelectSingleNode("/t:Database/t:Dimensions/t:Dimension[t:ID='Item']", ns).InnerXml += "<DimensionPermissions><DimensionPermission><ID>DimP</ID><RoleID>R1</RoleID></DimensionPermission></DimensionPermissions>";
            old.Save(Stored);
            // Confirms the edits reached the file before the program runs.
            Assert.Equal(2, Texts("//t:Role").Length);

            // ZE_DELETE_CUBES runs in the same call after recreation, so restored permissions must
            // also survive the cube deletion.
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\nZE_DELETE_CUBES_OK\n", Run("ZE_STARTCREATING", "ZE_DELETE_CUBES"));
            // Host, user and provider of the old string survive; only the password becomes
            // <password>.
            Assert.Equal(new[] { "Provider=OraOLEDB.Oracle.1;Data Source=oldhost:1521/ORCL;User ID=OLD;Password=<password>" }, Texts("//t:DataSource/t:ConnectionString"));
            Assert.Equal(new[] { "Readers", "Admins" }, Texts("//t:Role/t:Name"));
            // Only R1 had a description; the filter drops an empty one, if one was written for R2.
            Assert.Equal(new[] { "Read all" }, Texts("//t:Role/t:Description").Where(d => d != "").ToArray());
            Assert.Equal(new[] { "DOMAIN\\ann" }, Texts("//t:Role/t:Members/t:Member/t:Name"));
            Assert.Equal(new[] { "R1", "R2" }, Texts("//t:DatabasePermission/t:RoleID"));
            Assert.Equal(new[] { "R1" }, Texts("//t:DataSourcePermission/t:RoleID"));
            // The cube permission sits on Sales, one of the kept cubes, so it outlives the
            // deletion.
            Assert.Equal(new[] { "Sales" }, Texts("//t:Cube[t:CubePermissions/t:CubePermission/t:RoleID='R1']/t:Name"));
            Assert.Equal(new[] { "Item" }, Texts("//t:Dimension[t:DimensionPermissions/t:DimensionPermission/t:RoleID='R1']/t:Name"));
            // Of the nine created cubes, these three stay under the schema's own classification.
            Assert.Equal(new[] { "Purchase", "Sales", "Stock" }, Texts("//t:Cube/t:Name"));
        }

        [Fact]
        public void CreateReportsEmptyTemplateAndLeavesServerAloneWhenCustom()
        {
            // With the template table empty, creation reports an OLAP-definition error instead of
            // ZE_ENDCREATING.
            Sql("DELETE FROM tZE_AnlyOlapAmoObjects");
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ERROR_CONN_OLAPDEFINITION\n", Run("ZE_STARTCREATING"));
            // Reloads the schema to bring the template back before switching custom processing on.
            Sql(Schema + "UPDATE tZE_AnlyParameters SET acOLAPProcessCustom = '1';");
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\nZE_DELETE_CUBES_OK\n", Run("ZE_STARTCREATING", "ZE_DELETE_CUBES"));
            // With custom processing on, both requests answer OK yet nothing is written to the
            // server folder.
            Assert.Empty(Directory.GetFiles(server));
        }

        [Fact]
        public void DeleteCubesKeepsTheSetOfEachClassification()
        {
            Sql("UPDATE tZE_AnlyParameters SET anClassif = 1");
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\nZE_DELETE_CUBES_OK\n", Run("ZE_STARTCREATING", "ZE_DELETE_CUBES"));
            // anClassif 1 keeps six cubes, each name with and without the suffix 2.
            Assert.Equal(new[] { "Purchase", "Purchase2", "Sales", "Sales2", "Stock", "Stock2" }, Texts("//t:Cube/t:Name"));
            Sql("UPDATE tZE_AnlyParameters SET anClassif = 2");
            Run("ZE_STARTCREATING", "ZE_DELETE_CUBES");
            // anClassif 2 keeps only the S-suffixed set of three.
            Assert.Equal(new[] { "PurchaseS", "SalesS", "StockS" }, Texts("//t:Cube/t:Name"));
        }

        [Fact]
        public void ProcessDropsExcludedDimensionsAndProcesses()
        {
            // Only the first row applies: it names this folder and SALES with flag '1'. The '0'
            // row and the row for database OTHER must leave Item and Partner untouched.
            Sql("INSERT INTO tZE_AnlyOlapDimExclude VALUES ('" + server + "', 'SALES', 'Stock', 'Warehouse', '1');"
              + "INSERT INTO tZE_AnlyOlapDimExclude VALUES ('" + server + "', 'SALES', 'Sales', 'Item', '0');"
              + "INSERT INTO tZE_AnlyOlapDimExclude VALUES ('" + server + "', 'OTHER', 'Sales', 'Partner', '1');");
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDCREATING\nZE_DELETE_CUBES_OK\nZE_ENDPROCESSING\n", Run("ZE_STARTCREATING", "ZE_DELETE_CUBES", "ZE_STARTPROCESSING"));
            // Warehouse is dropped from the database as a whole, not only from Stock, so its use
            // in Stock goes with it.
            Assert.Equal(new[] { "Time", "Item", "Partner" }, Texts("/t:Database/t:Dimensions/t:Dimension/t:Name"));
            Assert.Equal(new[] { "Time", "Item" }, Texts("//t:Cube[t:Name='Stock']/t:Dimensions/t:Dimension/t:Name"));
            // Processing runs last, so State is set after the drops.
            Assert.Equal(new[] { "Processed" }, Texts("/t:Database/t:State"));
        }

        [Fact]
        public void CustomProcessRefillsMeasureAndObjectTables()
        {
            Run("ZE_STARTCREATING", "ZE_DELETE_CUBES");
            // Row 7 is planted to show that processing empties the table and refills it rather
            // than appending.
            Sql("UPDATE tZE_AnlyParameters SET acOLAPProcessCustom = '1'; INSERT INTO tZE_AnlyOlapCustMeasures (anId) VALUES (7)");
            Assert.Equal("ZE_MAKECOMMUNICATION\nZE_ENDPROCESSING\n", Run("ZE_STARTPROCESSING"));
            Assert.Equal(new[] { "Processed" }, Texts("/t:Database/t:State"));
            // Ids restart at 1, one measure per kept cube, and row 7 is gone.
            Assert.Equal(new[] { "1 Purchase Purchase value", "2 Sales Sales value", "3 Stock Stock quantity" },
                         Column("SELECT CONCAT_WS(' ', anId, acCubeName, acMeasureName) FROM tZE_AnlyOlapCustMeasures ORDER BY anId"));
            string[] objects = Column("SELECT CONCAT_WS(' ', anId, acDataBaseName, acCubeName, acDimensionID, acDimensionName, acLevelName, acLevelSource, acTableName, acColumnName) FROM tZE_AnlyOlapCustObjects ORDER BY anId");
            // Twelve level rows over the three cubes; the first and last are checked field by
            // field.
            Assert.Equal(12, objects.Length);
            Assert.Equal("1 SALES Purchase Time Time Year Year GALNO_vZE_Time anYear", objects[0]);
            Assert.Equal("12 SALES Stock Warehouse Warehouse Warehouse Warehouse GALNO_vZE_Warehouse acName", objects[11]);
        }

        [Fact]
        public void ProcessReportsMissingDatabase()
        {
            // Processing without creating first: the error names the database and the reply is
            // ZE_PROCESS_NOK.
            Assert.Equal("ZE_MAKECOMMUNICATION\nerror text: Database 'SALES' does not exists on server.\nZE_PROCESS_NOK\n", Run("ZE_STARTPROCESSING"));
        }

        [Fact]
        public void ButtonCreatesDeletesCubesAndProcesses()
        {
            // Started directly under mono, not through bin/caller, with its own argument order: 1
            // 1, folder, database, Oracle address, schema, user, password, 0.
            Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "GalnoTro.exe") + "\" 1 1 \"" + server + "\" SALES " + Oracle + " GALNO GALNO galno 0")
                                            { UseShellExecute = false, RedirectStandardOutput = true });
            // Kills the program after 120 seconds so no ReadLine waits forever; the finally kills
            // it in any case.
            using (new System.Threading.Timer(_ => program.Kill(), null, 120000, -1))
            try
            {
                // The first line carries the window handle after a fixed prefix; the click needs
                // it.
                string handle = program.StandardOutput.ReadLine().Substring("post 1 41248 0 ".Length);
                // Waits until a window named MSSAS builder is visible, then clicks at 170,48
                // inside the program's window.
                Process click = Process.Start(new ProcessStartInfo("sh", "-c 'xdotool search --sync --onlyvisible --name \"MSSAS builder\" >/dev/null; xdotool mousemove --window " + handle + " 170 48 click 1'") { UseShellExecute = false });
                Assert.True(click.WaitForExit(60000));
                // The three posts must arrive one per line in exactly this order.
                Assert.Equal("post 1 41256 0 0", program.StandardOutput.ReadLine());
                Assert.Equal("post 1 41266 0 0", program.StandardOutput.ReadLine());
                Assert.Equal("post 1 41264 0 0", program.StandardOutput.ReadLine());
                // The single click did the whole job: cubes thinned to three and the database
                // processed.
                Assert.Equal(new[] { "Purchase", "Sales", "Stock" }, Texts("//t:Cube/t:Name"));
                Assert.Equal(new[] { "Processed" }, Texts("/t:Database/t:State"));
            }
            finally
            {
                program.Kill();
            }
        }
    }
}
