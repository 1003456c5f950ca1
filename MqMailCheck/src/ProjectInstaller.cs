/*
 * Installs the service under LocalSystem with automatic start, taking its display and service
 * names from MqMailCheckService.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using MqCenCore;
using static MqCenCore.BRAVOVIOServices;

namespace MqMailCheck
{
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private ServiceProcessInstaller serviceProcessInstaller;
		private ServiceInstaller serviceInstaller;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			serviceProcessInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();
			serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
			serviceProcessInstaller.Password = null;
			serviceProcessInstaller.Username = null;
			serviceInstaller.StartType = ServiceStartMode.Automatic;
			serviceInstaller.DisplayName = MqMailCheckService.DisplayName;
			serviceInstaller.ServiceName = MqMailCheckService.ServiceName;
			this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
		}
	}
}
