namespace GalraNo.Faxing.FaxService
{
	using System;
	using System.ComponentModel;
	using System.Configuration.Install;
	using System.ServiceProcess;

    /// <summary>
    /// Installer class for the GarlaNor Faxing Service
    /// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		/// <summary>
		/// The account set on the process installer applies to every service in this process.
		/// LocalSystem needs no username or password.
		/// </summary>
		private ServiceProcessInstaller faxProcessInstaller;
		/// <summary>
		/// ServiceName must match the name FaxService gives itself, or the installed entry will not
		/// correspond to the running service.
		/// </summary>
		private ServiceInstaller faxServiceInstaller;
		private Container components = null;

        /// <summary>
        /// Initializes and instance of the ProjectInstaller class.
        /// </summary>
		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

        /// <summary>
        /// Releases the resources used by the installer.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources
        /// </param>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			// The base disposal runs on both paths so that inherited installer resources are
			// released.
			base.Dispose(disposing);
		}

        /// <summary>
        /// Initializes the services component.
        /// </summary>
		private void InitializeComponent()
		{
			//
			// GarlaNor Service Process Installer
			//
			this.faxProcessInstaller = new ServiceProcessInstaller();
			this.faxServiceInstaller = new ServiceInstaller();

			// Service will run under system account
			this.faxProcessInstaller.Account = ServiceAccount.LocalSystem;
			this.faxProcessInstaller.Password = null;
			this.faxProcessInstaller.Username = null;

			// Service will have Start Type of Automatic
			// Add the installers to the Installers Collection
			this.faxServiceInstaller.ServiceName = "GalraNo Faxing Service";
			this.faxServiceInstaller.StartType = ServiceStartMode.Automatic;
			this.Installers.AddRange(new Installer[] { this.faxProcessInstaller, 
				this.faxServiceInstaller });
		}
	}
}
