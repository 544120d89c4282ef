using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace ZenlaTor
{
    public partial class ZenlaTor : ServiceBase
    {
        /// <summary>
        /// An instance of ErrorHelper to helps in writing errors in system
        /// </summary>
        private Lazy<ErrorHelper> _errorHelper;

        /// <summary>
        /// An instance of Config to get Configuration from configuration file
        /// </summary>
        private Lazy<Config> _config;

        /// <summary>
        /// Lets you notify other thread of exiting the process gracefully when service has been stopped
        /// </summary>
        private bool _exit;

        /// <summary>
        /// Thread to populate list of files to read for classification
        /// </summary>
        private Thread _thrdPopulateFilesList;

        /// <summary>
        /// Stores the list of files to be read for classification
        /// </summary>
        private Lazy<WaitingQueue<string>> _lstFilesToRead;

        /// <summary>
        /// Stores list of insert query file path as waiting list for being processed
        /// </summary>
        private Lazy<WaitingQueue<string>> _insertQueryWaitingList;

        /// <summary>
        /// Tells time of last queried database for check if it has been more than 1 minute, 
        /// cache has been written into database and database is checked for configured fileservers and datasets
        /// </summary>
        private DateTime _lastQueriedDb;

        /// <summary>
        /// Collection of UNC paths with their logical paths
        /// </summary>
        private Dictionary<string, string> UNCToLogicalPath;

        /// <summary>
        /// Watchers of the share folders met so far, each queues the files created or changed in its folder
        /// </summary>
        private Dictionary<string, FileSystemWatcher> _folderWatchers = new Dictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Installer calls this method
        /// </summary>
        public ZenlaTor()
        {
            // InitializeComponent has to run first because it creates configWatcher, whose Path is
            // set on the next line.
            InitializeComponent();
            configWatcher.Path = Common.ExecutionPath;
            UNCToLogicalPath = new Dictionary<string, string>();
            _exit = false;
            _errorHelper = new Lazy<ErrorHelper>();
            // OnStart is empty, so all work starts here. It runs on its own thread so the
            // constructor returns without waiting for the config or the crawl.
            var thrdInitialize = new Thread(InitializeServiceConfiguration);
            thrdInitialize.Start();           
        }

        /// <summary>
        /// Dotnet calls this method when the service is started
        /// </summary>
        /// <param name="args"> arguments passed in the call by .net service starter</param>
        protected override void OnStart(string[] args)
        {
        }
        private void InitializeServiceConfiguration()
        {
            // The config is built on first Value access, not here. configWatcher.Path is read at
            // that moment.
            _config = new Lazy<Config>(() =>
            {
                return new Config(configWatcher.Path, _errorHelper);
            });
            // Starting from now, the first periodic reload and re-crawl in the scanner happens
            // only after 60 seconds.
            _lastQueriedDb = DateTime.Now;
            // Both queues must exist before the threads and workers below start, because all of
            // them use the queues.
            _lstFilesToRead = new Lazy<WaitingQueue<string>>();
            _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();
            //read original files
            _thrdPopulateFilesList = new Thread(PopulateFilesList);
            _thrdPopulateFilesList.Start();

            //load cache files
            var thrdLoadCacheFiles = new Thread(LoadInitialCacheFiles);
            thrdLoadCacheFiles.Start();
            bgWorkerFileScanner.RunWorkerAsync();
            bgWorkerSqlHelper.RunWorkerAsync();
        }

        /// <summary>
        /// Raised on watcher threads. File.Exists is false for directories and deleted files, so
        /// those are skipped. The scan of the queue under the lock keeps a path that changes
        /// several times to one entry while it waits.
        /// </summary>
        internal void FolderChanged(object sender, FileSystemEventArgs e)
        {
            if (File.Exists(e.FullPath))
            {
                lock (_lstFilesToRead.Value)
                {
                    if (!_lstFilesToRead.Value.Any(itm => itm == e.FullPath))
                        _lstFilesToRead.Value.Enqueue(e.FullPath);
                }
            }
        }
        /// <summary>
        /// Re-queues .dag batches left from an earlier run, so classification results written to
        /// disk but not yet inserted are still sent.
        /// </summary>
        private void LoadInitialCacheFiles()
        {
            if (Directory.Exists(Common.ExecutionPath + "\\" + "cache"))
            {
                foreach (string filePath in Directory.GetFiles(Common.ExecutionPath + "\\" + "cache", "*.dag"))
                {
                    lock (_insertQueryWaitingList.Value)
                    {
                        _insertQueryWaitingList.Value.Enqueue(filePath);
                    }
                }
            }
        }
        /// <summary>
        /// Runs at startup and again every minute from the scanner. _folderWatchers keeps it to one
        /// watcher per root. An exception abandons the remaining roots for this pass only.
        /// </summary>
        private void PopulateFilesList()
        {
            
            if (_config.Value.DatasetPath != null)
            {
                try
                {
                    foreach (Tuple<string, string> rootPath in _config.Value.DatasetPath)
                    {
                        var fixedRootPath = rootPath.Item1;
                        // A relative root gets the configured server in front. For example,
                        // ServerName fs01 and root share\docs give \\fs01\share\docs.
                        if (!fixedRootPath.StartsWith(@"\\" + _config.Value.ServerName))
                        {
                            fixedRootPath = @"\\" + _config.Value.ServerName + @"\" + fixedRootPath;
                        }
                        DirectoryInfo dirInfo = new DirectoryInfo(ConvertLongPath(fixedRootPath));
                        if (dirInfo.Exists && !_folderWatchers.ContainsKey(dirInfo.FullName))
                        {
                            //the closing separator lets the watcher follow a share folder that is a link
                            var folderWatcher = new FileSystemWatcher(dirInfo.FullName + Path.DirectorySeparatorChar) { IncludeSubdirectories = true };
                            folderWatcher.Created += FolderChanged;
                            folderWatcher.Changed += FolderChanged;
                            folderWatcher.EnableRaisingEvents = true;
                            _folderWatchers.Add(dirInfo.FullName, folderWatcher);
                        }
                        FindFilesInFolder(dirInfo);
                    }
                }
                catch (Exception ex)
                {
                    _errorHelper.Value.WriteLog(LogType.Error, "ZenlaTor", "PopulateFilesList", DateTime.Now, ex.Message, ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// Turns a UNC path into its long-path form. For example, \\fs01\share becomes
        /// \\?\UNC\fs01\share, so every queued path starts with \\?\UNC\. A path that already has
        /// the prefix is returned unchanged.
        /// </summary>
        private string ConvertLongPath(string longPath)
        {
            string UncPath = longPath;
            if (!longPath.StartsWith(@"\\?\UNC\")) UncPath = longPath.Replace(@"\\", @"\\?\UNC\");
            return UncPath;
        }
        /// <summary>
        /// Recursive function to crawl for files and subfolders
        /// </summary>
        /// <param name="dirInfo">directory to crawl</param>
        private void FindFilesInFolder(DirectoryInfo dirInfo)
        {
            try
            {
                //get the files from current directory
                Directory.GetFiles(ConvertLongPath(dirInfo.FullName));
                
                // Every file is queued; filtering by stream content happens later in the scanner.
                var dirFiles = dirInfo.GetFiles("*.*");
                for (int intcount = 0; intcount < dirFiles.Length; intcount++)
                {
                    var fileInfo = dirFiles[intcount];
                    lock (_lstFilesToRead.Value)
                    {
                        if (!_lstFilesToRead.Value.Any(itm => itm == fileInfo.FullName))
                            _lstFilesToRead.Value.Enqueue(fileInfo.FullName);
                    }
                }

                // Subfolder files are queued here and again by the recursive call. The duplicate
                // check keeps them to one entry while they are still queued.
                foreach (DirectoryInfo subd in dirInfo.GetDirectories())
                {
                    dirFiles = subd.GetFiles("*.*");
                    for (int intcount = 0; intcount < dirFiles.Length; intcount++)
                    {
                        var fileInfo = dirFiles[intcount];
                        lock (_lstFilesToRead.Value)
                        {
                            if (!_lstFilesToRead.Value.Any(itm => itm == fileInfo.FullName))
                                _lstFilesToRead.Value.Enqueue(fileInfo.FullName);
                        }
                    }
                    FindFilesInFolder(subd);
                }
            }
            catch(Exception ex)
            {
                // The catch is per folder: a failure skips the rest of this folder, while the
                // caller moves on to its next subfolder.
                _errorHelper.Value.WriteLog(LogType.Error, "ZenlaTor", "FindFilesInFolder", DateTime.Now, ex.Message, ex.StackTrace);
            }
        }
        protected override void OnStop()
        {
            // Both worker loops check _exit at their next pass, so the item in progress is
            // finished. Only the crawl thread is stopped outright.
            _exit = true;
            bgWorkerFileScanner.CancelAsync();
            bgWorkerSqlHelper.CancelAsync();

            if (_thrdPopulateFilesList.ThreadState != ThreadState.Stopped)
                _thrdPopulateFilesList.Abort();

            base.OnStop();
        }
        /// <summary>
        /// Fires on LastWrite of configuration.dat in the execution folder. One save can raise this
        /// more than once, and each raise reloads.
        /// </summary>
        private void configWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            //read whole file again
            ConfigChanged(e.FullPath);
        }
        /// <summary>
        /// Read the xml file
        /// </summary>
        /// <param name="configFilePath"> Path to the configuration file</param>
        private void ConfigChanged(string configFilePath)
        {
            _config.Value.ReloadConfig();
        }

        private void bgWorkerFileScanner_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (!_exit)
            {
                //wait till there are files in the waiting list
                int intFileCounter = 1;
                string interimFileContent = string.Empty;

                // Drains the queue, packing classified files into batches of at most 500 per cache
                // file.
                while (_lstFilesToRead.Value.Count > 0)
                {
                    //if the service has been shut down, exit abruptly - this also helps during developement as the debugger does not shut down would 
                    //is not watching the service
                    if (_exit) break;
                    string filePath = null;
                    lock (_lstFilesToRead.Value)
                        filePath = _lstFilesToRead.Value.Dequeue();

                    string fsrmClassificationResult = string.Empty;
                    DateTime classificationTime = DateTime.MinValue;

                    if (_config.Value.UseDDC)
                    {
                        // With UseDDC, a file without a "ct" stream is skipped and not counted.
                        // The invariant format is tried first, then the current culture. If both
                        // fail, classificationTime stays DateTime.MinValue.
                        var ct = PInvokeWin32Api.ReadAlternateStream(filePath, "ct");
                        if (string.IsNullOrEmpty(ct)) continue;
                        fsrmClassificationResult = PInvokeWin32Api.ReadAlternateStream(filePath, "lp_ddc");
                        try
                        {
                            classificationTime = DateTime.ParseExact(ct, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            //file was classified by cc 
                            DateTime.TryParse(ct, out classificationTime);
                        }
                    }
                    else
                        fsrmClassificationResult = PInvokeWin32Api.ReadAlternateStream(filePath, "FSRM{ef88c031-5950-4164-ab92-eec5f16005a5}");
                    // Files with an empty classification stream add nothing and do not advance the
                    // counter.
                    if (!string.IsNullOrEmpty(fsrmClassificationResult))
                    {
                        string classificationTimeStr = string.Empty;
                        // The pattern is yyyy_MM_dd_HH_mm_ss_tt. GetQuery uses only the first six
                        // parts, and HH is already 24-hour. With UseDDC off, the literal NULL is
                        // written and later sent to SQL unquoted.
                        if (_config.Value.UseDDC)
                            classificationTimeStr = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", classificationTime.ToString("yyyy"), classificationTime.ToString("MM"), classificationTime.ToString("dd"), classificationTime.ToString("HH"), classificationTime.ToString("mm"), classificationTime.ToString("ss"), classificationTime.ToString("tt"));
                        else
                            classificationTimeStr = "NULL";
                        // The access time is UTC, while the classification and insertion times are
                        // local.
                        var fileLastAccessedTime = File.GetLastAccessTimeUtc(filePath);
                        string lastAccessedTimeStr = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", fileLastAccessedTime.ToString("yyyy"), fileLastAccessedTime.ToString("MM"), fileLastAccessedTime.ToString("dd"), fileLastAccessedTime.ToString("HH"), fileLastAccessedTime.ToString("mm"), fileLastAccessedTime.ToString("ss"), fileLastAccessedTime.ToString("tt"));
                        string u2lPath = TranslateUncToLogicalPath(filePath);
                        // GetQuery parses the cache file one line per file, so each record must
                        // stay on one line. Every "<ps>" in the stream gets the path and time
                        // elements. The path is not escaped here; GetQuery escapes & before
                        // parsing.
                        var appendString = string.Format("<ps><fp>{0}</fp><lmdt>{1}</lmdt><lat>{2}</lat>", u2lPath, classificationTimeStr, lastAccessedTimeStr);
                        interimFileContent += fsrmClassificationResult.Replace("<ps>", appendString) + Environment.NewLine;
                        // If CommitToFile fails, the buffer is kept and the counter still resets,
                        // so the next flush writes the larger buffer.
                        if (intFileCounter == 500)
                        {
                            string fileQueryPath = CommitToFile(interimFileContent);
                            if (fileQueryPath != null)
                            {
                                lock (_insertQueryWaitingList.Value) _insertQueryWaitingList.Value.Enqueue(fileQueryPath);
                                interimFileContent = string.Empty;
                                GC.Collect();
                            }
                            intFileCounter = 1;
                        }
                        else
                            intFileCounter++;
                    }
                }

                //commit the file if the number is less than 500 after the loop
                if (!string.IsNullOrEmpty(interimFileContent))
                {
                    string fileQueryPath = CommitToFile(interimFileContent);
                    if (fileQueryPath != null)
                    {
                        lock (_insertQueryWaitingList.Value) _insertQueryWaitingList.Value.Enqueue(fileQueryPath);
                        interimFileContent = string.Empty;
                        GC.Collect();
                    }
                }

                //check if it has been more than a minute since last request made.
                //thisway we do not keep threads busy all the time
                if (DateTime.Now.Subtract(_lastQueriedDb).TotalSeconds >= 60)
                {
                    _lastQueriedDb = DateTime.Now;
                    //load config
                    _config.Value.ReloadConfig();

                    //reload the original file list
                    if (!_thrdPopulateFilesList.IsAlive)
                    {
                        _thrdPopulateFilesList = new Thread(PopulateFilesList);
                        _thrdPopulateFilesList.Start();
                    }
                }
                // A file found between passes waits up to about 5 seconds before it is read.
                Thread.Sleep(5000);

            }

        }
       

        /// <summary>
        /// Example: \\?\UNC\fs01\docs\a\b.txt loses its "\\" and splits to ?, UNC, fs01, docs, a,
        /// b.txt. So index 2 is the server and index 3 is the share. The cache is keyed by share
        /// name alone and holds the share's local root.
        /// </summary>
        private string TranslateUncToLogicalPath(string uncPath)
        {
            try
            {
                uncPath = uncPath.Replace(@"\\", "");
                var uncPathParts = uncPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // A path with fewer than four parts is returned with its leading "\\" already
                // removed.
                if (uncPathParts.Length < 4)
                    return uncPath;
                else
                {
                    if (UNCToLogicalPath.ContainsKey(uncPathParts[3]))
                    {
                        // Example: cached docs = D:\Data\Docs turns the path above into
                        // D:\Data\Docs\a\b.txt.
                        string u2LPath = UNCToLogicalPath[uncPathParts[3]].TrimEnd('\\') + @"\";

                        for (var loopCounter = 4; loopCounter < uncPathParts.Length; loopCounter++)
                        {
                            u2LPath = (!u2LPath.EndsWith(@"\")) ? u2LPath + @"\" + uncPathParts[loopCounter] : u2LPath + uncPathParts[loopCounter];
                        }

                        return u2LPath;
                    }
                }

                // The first attempt uses the service's own identity. It matches the share by bare
                // name or by \\server\share form. In WQL literals a backslash escapes, hence the
                // doubled backslashes and the \' for quotes.
                ManagementScope scope = new ManagementScope(@"\\" + uncPathParts[2] + @"\root\cimv2");
                string sharePath = @"\\\\" + uncPathParts[2] + @"\\" + uncPathParts[3].Replace("'", @"\'");
                SelectQuery sq = new SelectQuery(@"Select * From Win32_Share Where Name = '" + uncPathParts[3].Replace("'", @"\'") + @"' or Name = '" + sharePath + @"'");
                ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, sq);
                ManagementObjectCollection moc = null;
                try
                {
                    moc = mos.Get();
                }
                catch
                {

                }
                // On an error or no match, the query is retried with the configured account and
                // the decrypted password.
                if (moc == null || moc.Count <= 0)
                {
                    scope = new ManagementScope(@"\\" + uncPathParts[2] + @"\root\cimv2");
                    ConnectionOptions connectionOptions = new ConnectionOptions();
                    connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                    connectionOptions.Username = _config.Value.UserName;
                    connectionOptions.Password = Common.DecryptString(_config.Value.Password);
                    scope.Options = connectionOptions;
                    sq = new SelectQuery(@"Select * From Win32_Share Where Name = '" + uncPathParts[3].Replace("'", @"\'") + @"' or Name = '" + sharePath + @"'");
                    mos = new ManagementObjectSearcher(scope, sq);
                    bool state = false;
                    try
                    {
                        moc = mos.Get();
                        state = true;
                    }
                    catch
                    {

                    }
                    if (!state)
                    {
                        var userName = _config.Value.UserName;
                        if (userName.Contains(@"\"))
                        {
                            userName = userName.Substring(userName.IndexOf(@"\") + 1);
                        }
                        else if (userName.Contains(@"@"))
                        {
                            userName = userName.Substring(0, userName.IndexOf("@"));
                        }
                        connectionOptions.Username = userName;
                        scope.Options = connectionOptions;
                        sq = new SelectQuery(@"Select * From Win32_Share Where Name = '" + uncPathParts[3].Replace("'", @"\'") + @"' or Name = '" + sharePath + @"'");
                        mos = new ManagementObjectSearcher(scope, sq);
                        moc = mos.Get();
                    }
                }

                string logicalPath = string.Empty;
                string logicalPathbkp = string.Empty;
                // If several shares match, the last one wins. If none match, the root stays empty,
                // so the result starts with a backslash, as in \a\b.txt, and the empty root is
                // cached too.
                foreach (ManagementObject mo in moc)
                {
                    logicalPath = mo["path"].ToString();
                    logicalPathbkp = mo["path"].ToString();
                }

                if (uncPathParts.Length > 4)
                {
                    for (var loopCounter = 4; loopCounter < uncPathParts.Length; loopCounter++)
                    {
                        logicalPath = (!logicalPath.EndsWith(@"\")) ? logicalPath + @"\" + uncPathParts[loopCounter] : logicalPath + uncPathParts[loopCounter];
                    }
                }
                // The root without the tail is cached; later calls append their own tail.
                // ContainsKey was checked above, and only the scanner thread calls this method.
                UNCToLogicalPath.Add(uncPathParts[3], logicalPathbkp);
                return logicalPath;
            }
            catch
            {
                // uncPath was reassigned above, so any failure returns the path without its
                // leading "\\".
                return uncPath;
            }

        }

        private string CommitToFile(string interimFileContent)
        {

            // The random name has its dot removed and ends in .dag, so LoadInitialCacheFiles finds
            // leftovers at the next start. The method returns null on any IO failure, and the
            // caller then keeps the content.
            string queryFileName = Path.GetRandomFileName().Replace(".", "") + ".dag";
            try
            {
                if (!Directory.Exists(Common.ExecutionPath + @"\cache")) Directory.CreateDirectory(Common.ExecutionPath + @"\cache\");
                File.WriteAllText(Common.ExecutionPath + @"\cache\" + queryFileName, interimFileContent);
                return Common.ExecutionPath + @"\cache\" + queryFileName;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Read the xml file containing the fingerprinting blocks - _RET from the disk and convert them into insert statements for _RE table.
        /// </summary>
        /// <param name="cacheFilePath">path to the query file</param>
        private string GetQuery(string cacheFilePath, SqlCommand sqlComm)
        {
            // Null when the file is gone. Otherwise, whole batches are executed on sqlComm as the
            // file is read, and only the remainder is returned for the caller to run.
            if (!File.Exists(cacheFilePath)) return null;

            string returnData = string.Empty;
            int intCounter = 1;
            // Each line is deserialized on its own. A malformed line is logged and skipped, and
            // the lines after it are still processed.
            foreach (string readline in File.ReadLines(cacheFilePath))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PatternCollection));
                    using (StringReader sr = new StringReader(readline.Replace("&", "&amp;")))
                    {
                        PatternCollection sp = (PatternCollection)serializer.Deserialize(sr);
                        if (sp != null)
                        {
                            IEnumerable<string> insertQueries = GetQuery(sp);
                            foreach (string query in insertQueries)
                            {
                                returnData += query + Environment.NewLine;
                                intCounter++;
                                // The counter starts at 1 and is checked after incrementing, so
                                // each executed batch holds 99 statements.
                                if (intCounter == 100)
                                {
                                    sqlComm.CommandText = returnData;
                                    try
                                    {
                                        sqlComm.ExecuteNonQuery();
                                        sqlComm.CommandText = string.Empty;
                                        returnData = string.Empty;
                                        intCounter = 1;
                                    }
                                    catch
                                    {
                                        //whatever the case, consume the error and don't commit: the batch goes again with the next one
                                        intCounter = 1;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _errorHelper.Value.WriteLog(LogType.Error, "ZenlaTor", "GetQuery", DateTime.Now, ex.Message, ex.StackTrace);
                    //ignore the fine as it has error in it
                }
            }
            return returnData;
        }

        /// <summary>
        /// Lazily yields one upsert per pattern. Each row is keyed in Reserved1 by the MD5 of
        /// pattern name, file path and server, and RiskAnalysis is updated only when PropertyValue
        /// differs.
        /// </summary>
        private IEnumerable<string> GetQuery(PatternCollection patterns)
        {
            //InsertionTime,
            DateTime dtNow = DateTime.Now;
            // Taken once per call, so all patterns of one file share the same insertion time.
            string strInsertionTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", dtNow.Year.ToString(), dtNow.Month.ToString("00"), dtNow.Day.ToString("00"), dtNow.Hour.ToString("00"), dtNow.Minute.ToString("00"), dtNow.Second.ToString("00"));

            foreach (var pattern in patterns.Patterns)
            {
                string classificationTime = "NULL";
                if (_config.Value.UseDDC)
                {
                    // A line written while UseDDC was off holds NULL here. Indexing then throws,
                    // and GetQuery logs and skips that line.
                    var ctParts = patterns.LastModificationTime.Split('_');
                    classificationTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", ctParts[0], ctParts[1], ctParts[2], ctParts[3], ctParts[4], ctParts[5]);
                }
                var lstAccessParts = patterns.LastAccessedTime.Split('_');
                var lastAccessedTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", lstAccessParts[0], lstAccessParts[1], lstAccessParts[2], lstAccessParts[3], lstAccessParts[4], lstAccessParts[5]);
                string resourceKey = pattern.Name + patterns.FilePath + _config.Value.ServerName;
                string resourceKeyLength = resourceKey.Length.ToString();
                string hashedKey = MD5Hash(resourceKey);
                // MD5 hex is always 32 characters, well inside the 400-character ClassificationId
                // column.
                if (hashedKey.Length > 450) hashedKey = hashedKey.Substring(0, 450);
                yield return string.Format(@"if exists (select Reserved2 from RiskAnalysis where Reserved1 = N'{7}' and PropertyValue <> N'{3}')
                        begin
                            Begin try
    	                        update RiskAnalysis set PropertyValue = N'{3}', _when = {0} where Reserved1 = N'{7}'
                            end try
                            begin catch
                            end catch
                        end
                        else
                        begin 
                            begin try
                               Insert Into [RiskAnalysis] (_When, FilePath, ClassificationType, PropertyValue, DataOwner, InsertionTime, FileServer, Reserved1, Reserved2, Confidence)
                                        Values ({0}, N'{1}', N'{2}', N'{3}', N'{4}', '{5}', N'{6}', N'{7}', {8} , NULL);
                            end try
                            begin catch
                            end catch
                        end
                        If EXISTS (Select ClassificationId from FileAccessRef where ClassificationId = N'{7}')
                        Begin
                            begin try
                                UPDATE FileAccessRef set LastAccessedTime = N'{9}' where ClassificationId = N'{7}'
                            end try
                            begin catch
                            end catch
                        end
                        else
                        begin
                            INSERT INTO FileAccessRef (ClassificationId, LastAccessedTime)
                                                Values (N'{7}', N'{9}')
                        end", (classificationTime == "NULL") ? (classificationTime) : "'" + classificationTime.Replace("'", "''") + "'", patterns.FilePath.Replace("'", "''"), pattern.Name.Replace("'", "''"),
                              pattern.RiskLevel.ToString().Replace("'", "''"), string.Empty, strInsertionTime.Replace("'", "''"), _config.Value.ServerName.Replace("'", "''"), hashedKey, resourceKeyLength, lastAccessedTime.Replace("'", "''"));
            }
        }

        /// <summary>
        /// Lowercase hex of the UTF-8 bytes. Changing the encoding or the letter case changes every
        /// key, and existing rows would then no longer match.
        /// </summary>
        public string MD5Hash(string input)
        {
            StringBuilder hash = new StringBuilder();
            MD5CryptoServiceProvider md5provider = new MD5CryptoServiceProvider();
            byte[] bytes = md5provider.ComputeHash(new UTF8Encoding().GetBytes(input));

            for (int i = 0; i < bytes.Length; i++)
            {
                hash.Append(bytes[i].ToString("x2"));
            }
            return hash.ToString();
        }
      

        private void bgWorkerSqlHelper_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (!_exit)
            {
                // The connection is rebuilt on every pass, so a changed connection string in the
                // config applies within about 5 seconds.
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(_config.Value.DestinationDbConnectionString);
                // Connection Timeout 300 gives opening up to 300 seconds; commands get 180 seconds
                // below.
                using (SqlConnection destinationConn = new SqlConnection(connectionStringBuilder.ConnectionString.Replace(@"Integrated Security=True", @"Integrated Security=SSPI").TrimEnd(';') + @";Connection TimeOut=300"))
                {
                    while (_insertQueryWaitingList.Value.Count > 0)
                    {
                        using (SqlCommand sqlComm = new SqlCommand())
                        {
                            sqlComm.Connection = destinationConn;
                            sqlComm.CommandTimeout = 180;
                            if (_exit) break;
                            
                            //open if the connection is closed
                            try
                            {
                                // The connection is opened before dequeuing. On failure the file
                                // stays queued, and the loop retries after the sleep.
                                if (destinationConn.State != ConnectionState.Open) destinationConn.Open();
                            }
                            catch (Exception ex)
                            {
                                _errorHelper.Value.WriteLog(LogType.Error, "ZenlaTor", "SqlHelper", DateTime.Now, ex.Message, ex.StackTrace);
                                break;
                            }
                            string cacheFilePath = string.Empty;
                            lock (_insertQueryWaitingList.Value) cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                            // Runs before every cache file: it registers this server, creates
                            // FileAccessRef if absent, and adds ids for RiskAnalysis rows that
                            // lack one. Errors are ignored.
                            sqlComm.CommandText = string.Format(@"if not Exists(select FileServer from ServerDetails where fileServer= '{0}')
                                                                begin
                                                                insert into ServerDetails([FileServer]) Values('{0}')
                                                                end
                                                                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[FileAccessRef]') AND type in (N'U'))
                                                                BEGIN
                                                                CREATE TABLE [dbo].[FileAccessRef](
	                                                                [ClassificationId] [nvarchar](400) NOT NULL,
	                                                                [LastAccessedTime] [datetime] NULL,
	                                                                [Reserved1] [nvarchar](1024) NULL,
	                                                                [Reserved2] [nvarchar](1024) NULL,
                                                                 CONSTRAINT [PK_FileAccessRef] PRIMARY KEY CLUSTERED 
                                                                (
	                                                                [ClassificationId] ASC
                                                                ) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                                                                ) ON [PRIMARY]
                                                                End

                                                                INSERT INTO FILEACCESSREF ([ClassificationId]) 
                                                                    select RiskAnalysis.reserved1[ClassificationId] 
                                                                    from RiskAnalysis 
                                                                    where RiskAnalysis.Reserved1 not in 
                                                                    (
                                                                        select FileAccessRef.ClassificationId from FileAccessRef
                                                                    )
                                                                ", _config.Value.ServerName.Replace("'", "''"));

                            try
                            {
                                sqlComm.ExecuteNonQuery();
                            }
                            catch
                            {
                                //ignore the error as it might be in case of table already exists
                            }

                            // GetQuery has already executed the full batches on this command; this
                            // runs what is left.
                            sqlComm.CommandText = GetQuery(cacheFilePath, sqlComm);
                            bool written = true;
                            try
                            {
                                sqlComm.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                _errorHelper.Value.WriteLog(LogType.Error, "ZenlaTor", "SqlHelper", DateTime.Now, ex.Message, ex.StackTrace);
                                //keep the cache file for the next start unless it had nothing left to write
                                written = string.IsNullOrEmpty(sqlComm.CommandText);
                            }
                            sqlComm.Dispose();

                            // A kept file is not queued again while the service runs, only by
                            // LoadInitialCacheFiles at the next start.
                            if (written && File.Exists(cacheFilePath)) File.Delete(cacheFilePath);
                            GC.Collect();
                        }
                    }
                    destinationConn.Close();
                }
                Thread.Sleep(5000);

            }
        }

    }
}
