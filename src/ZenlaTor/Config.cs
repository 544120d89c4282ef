/*
 * Loads the agent's settings from an encoded configuration.dat file, then gathers the share
 * folders to scan from profiles stored in a configuration database. The constructor calls
 * LoadConfig, which decodes the file with Common.DecryptString and splits it on Common.Separator
 * into a server name and two connection strings. When the configuration connection string is
 * present, LoadConfig then calls LoadFoldersToScan. That method first prepares a ServerDetails
 * table in the destination database, then deserializes every profile row and keeps in DatasetPath
 * the folders whose server matches ServerName. ReloadConfig repeats the whole sequence on the same
 * instance.
 */
namespace ZenlaTor
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Serialization;
	using System.Xml;
	using System.Xml.Schema;
	using System.IO;
    using System.Data.SqlClient;
    using System.Data;
    using System.Data.OleDb;
	using System.Diagnostics;

	internal class Config
    {
        // Variables
        private string _configPath;
        private string _serverName;
        private string _userName;
        private string _password;
        private string _configDbConnectionString;
        private bool _useDDC;
        private string _destinationDbConnectionString;
        private Lazy<ErrorHelper> _errorHelper;

        //Public properties
        internal List<Tuple<string, string>> DatasetPath { get; private set; }

        #region Constructors

        /// <summary>
        /// Load configurations according to defined credentials at the time of agent installation.
        /// </summary>
        /// <param name="configPath">Path for configuration file.</param>
        public Config(string configPath, Lazy<ErrorHelper> errorHelper)
        {
            this._configPath = configPath + "\\configuration.dat";
            this._errorHelper = errorHelper;
            // Load configuration file
            LoadConfig();
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Load or re-load config details from config.dat file.
        /// </summary>
        /// <returns>Return True if operation success else False.</returns>
        private bool LoadConfig()
        {
            try
            {
                // A missing file returns false without any log entry and leaves previously loaded
                // values untouched.
                if (File.Exists(this._configPath))
                {
                    // Fields come in a fixed order: server name, configuration connection string,
                    // destination connection string. With fewer than three fields the indexer
                    // throws, the catch logs it and false is returned. Fields assigned before the
                    // failure keep their new values.
                    string[] splitStringArray = Common.DecryptString(File.ReadAllText(this._configPath)).Split(new string[] { Common.Separator }, StringSplitOptions.None);
                    ServerName = splitStringArray[0];
					ConfigDbConnectionString = splitStringArray[1];
					DestinationDbConnectionString = splitStringArray[2];
                    // With an empty configuration connection string no folders are loaded, so on a
                    // reload DatasetPath keeps whatever the previous load put there.
                    if (!string.IsNullOrEmpty(ConfigDbConnectionString))
                    {
                        LoadFoldersToScan();
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                this._errorHelper.Value.WriteLog(LogType.Error, "Config", "LoadConfig", DateTime.Now, ex.Message, ex.StackTrace);
            }
            return false;
        }

        private void LoadFoldersToScan()
        {
            try
            {
                // Trailing semicolons are trimmed before the 300-second timeout is appended, so
                // the join has a single ';'. A null destination connection string throws here, and
                // the outer catch logs it and skips the profile query below.
                using (SqlConnection connection = new SqlConnection(DestinationDbConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    connection.Open();
                    // Failures of the table script are swallowed so the folder list is still
                    // loaded, but a failure to open the connection above reaches the outer catch.
                    try
                    {
                        // Creates ServerDetails keyed by FileServer if it is absent, then copies
                        // each distinct FileServer from RiskAnalysis that is not yet listed, so
                        // rerunning it adds only new servers.
                        using (SqlCommand command = new SqlCommand(@"IF NOT EXISTS (select name from sys.tables where name = 'ServerDetails')
                            begin
                            CREATE TABLE [dbo].[ServerDetails](
	                            [FileServer] [nvarchar](450) NOT NULL,
                             CONSTRAINT [PK_ServerDetails] PRIMARY KEY CLUSTERED 
                            (
	                            [FileServer] ASC
                            )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
                            ) ON [PRIMARY]
                            end
                            insert into ServerDetails select distinct FileServer from RiskAnalysis where FileServer not in (select fileServer from ServerDetails)", connection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    catch { }
                }
                using (SqlConnection connection = new SqlConnection(ConfigDbConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(@"select profiledata from tblProfileInfo", connection))
                    {
                        // The list is cleared rather than replaced on reload, so anyone holding
                        // the same list object sees the new contents.
                        if (DatasetPath == null)
                        {
                            DatasetPath = new List<Tuple<string, string>>();
                        }
                        else
                        {
                            DatasetPath.Clear();
                        }
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                XmlSerializer xs = new XmlSerializer(typeof(Profile));
                                using (XmlReader xmlReader = new XmlTextReader(new StringReader(reader[0].ToString())))
                                {
                                    // A row that fails to deserialize throws to the outer catch,
                                    // which ends the load with only the folders gathered from
                                    // earlier rows.
                                    Profile profile = (Profile)xs.Deserialize(xmlReader);
                                    // When ShareFolders is null the ?. yields null and the profile
                                    // is skipped. Only folders whose Server equals ServerName
                                    // exactly, with case-sensitive comparison, are kept.
                                    List<ShareFolder> shareFols = profile.DataSet.ShareFolders?.Where(itm => itm.Server == ServerName).ToList();
                                    if (shareFols != null)
                                    {
                                        foreach (ShareFolder shareFol in shareFols)
                                        {
                                            // Credentials are overwritten for each matching
                                            // folder, so UserName and Password end up from the
                                            // last profile read that had a match for this server.
                                            UserName = profile.DataSet.UserName;
                                            Password = profile.DataSet.Password;
                                            // Folders are deduplicated by path only: when two
                                            // profiles list the same path, the first entry is
                                            // kept.
                                            if (DatasetPath.Find(itm => itm.Item1 == shareFol.FolderPath) == null)
                                            {
                                                DatasetPath.Add(new Tuple<string, string>(shareFol.FolderPath, shareFol.Server));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so LoadConfig still returns true after a failed
                // folder load.
                this._errorHelper.Value.WriteLog(LogType.Error, "Config", "LoadFoldersToScan", DateTime.Now, ex.Message, ex.StackTrace);
            }
    }

    #endregion

    #region Internal properties
    /// <summary>
    /// Gets whether load config operation done successfully or not.
    /// </summary>
    internal bool ReloadConfig()
        {
            // Returns true when the file was read and split, regardless of how the folder load
            // went.
            return LoadConfig();
        }

        /// <summary>
        /// Gets server name for SQL agents from configuration file.
        /// </summary>
        internal string ServerName
        {
            get
            {
                return this._serverName;
            }
            private set
            {
                this._serverName = value;
            }
        }

        /// <summary>
        /// Gets user name for SQL agents from configuration file.
        /// </summary>
        internal string UserName
        {
            get
            {
                return this._userName;
            }
            private set
            {
                this._userName = value;
            }
        }

        /// <summary>
        /// Gets password for SQL agents from configuration file.
        /// </summary>
        internal string Password
        {
            get
            {
                return this._password;
            }
            private set
            {
                this._password = value;
            }
        }

        /// <summary>
        /// Gets ConnectionString for config database from .dat file.
        /// </summary>
        internal string ConfigDbConnectionString
        {
            get
            {
                return this._configDbConnectionString;
            }
            private set
            {
                this._configDbConnectionString = value;
            }
        }

		/// <summary>
		/// Gets whether DDC (Data Discovery and Collection) is used; always false.
		/// </summary>
		internal bool UseDDC
        {
            get
            {
                return false;
            }
        }

		/// <summary>
		/// Gets Connection string of the destination database.
		/// </summary>
		internal string DestinationDbConnectionString
		{
			get
			{
				return this._destinationDbConnectionString;
			}
			private set
			{
				this._destinationDbConnectionString = value;
			}
		}

		#endregion
	}
}
