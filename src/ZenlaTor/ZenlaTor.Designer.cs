namespace ZenlaTor
{
    partial class ZenlaTor
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

    
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.bgWorkerFileScanner = new System.ComponentModel.BackgroundWorker();
            this.configWatcher = new System.IO.FileSystemWatcher();
            this.bgWorkerSqlHelper = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.configWatcher)).BeginInit();
            // 
            // bgWorkerFileScanner
            // 
            this.bgWorkerFileScanner.WorkerSupportsCancellation = true;
            this.bgWorkerFileScanner.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerFileScanner_DoWork);
            // 
            // configWatcher
            // 
            this.configWatcher.EnableRaisingEvents = true;
            this.configWatcher.Filter = "configuration.dat";
            this.configWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
            this.configWatcher.Changed += new System.IO.FileSystemEventHandler(this.configWatcher_Changed);
            // 
            // bgWorkerSqlHelper
            // 
            this.bgWorkerSqlHelper.WorkerSupportsCancellation = true;
            this.bgWorkerSqlHelper.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerSqlHelper_DoWork);
            // ZenlaTor
            this.ServiceName = "ZenlaTor";
            ((System.ComponentModel.ISupportInitialize)(this.configWatcher)).EndInit();

        }

        #endregion
        private System.ComponentModel.BackgroundWorker bgWorkerFileScanner;
        private System.IO.FileSystemWatcher configWatcher;
        private System.ComponentModel.BackgroundWorker bgWorkerSqlHelper;
    }
}
