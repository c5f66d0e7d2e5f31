namespace GalraNo.Faxing.FaxService
{
	using System;
	using System.ComponentModel;
	using System.Reflection;
	using System.ServiceProcess;
	using GalraNo.Faxing.FaxInterface;

    /// <summary>
    /// Windows Service for GarlaNor Fax Image Serializing and Monitoring.
    /// </summary>
	public class FaxService : ServiceBase
	{
		private Container components = null;

        /// <summary>
        /// Initializes and instance of the GarlaNor Fax Services class.
        /// </summary>
        public FaxService()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

        /// <summary>
        /// Services entry point.
        /// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { new FaxService() };
			ServiceBase.Run(ServicesToRun);
		}
	
		/// <summary>
		/// ServiceName must match the installer's ServiceName exactly.
		/// </summary>
		private void InitializeComponent()
		{
			this.CanHandlePowerEvent = true;
			this.CanShutdown = true;
			this.ServiceName = "GalraNo Faxing Service";
		}

        /// <summary>
        /// Releases the resources used by the service.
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
			base.Dispose(disposing);
		}

        /// <summary>
        /// Starts the services and intializes the <see cref="FaxManager"/>.
        /// </summary>
        /// <param name="args">Arguments</param>
		protected override void OnStart(string[] args)
		{
			// Exceptions are published, not rethrown, so the service still reports as started even
			// when FaxManager.Start fails.
			try
			{
				// The same ServiceName is passed to Start and Stop, so both calls refer to one
				// name.
				FaxManager.Start(ServiceName);
			}
			catch(Exception ex)
			{
				// GetCurrentMethod records OnStart as the source of the published error.
				FaxErrors.PublishException(ex, 
					MethodInfo.GetCurrentMethod());
			}
		}

        /// <summary>
        /// Stops the services and releases the <see cref="FaxManager"/> resources.
        /// </summary>
		protected override void OnStop()
		{
			// This is handled like OnStart: a failed stop is published and the service still
			// completes its stop.
			try
			{
				FaxManager.Stop(ServiceName);
			}
			catch(Exception ex)
			{
				FaxErrors.PublishException(ex, 
					MethodInfo.GetCurrentMethod());
			}
		}
	}
}
