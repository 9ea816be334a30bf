/*
 * Installer, picked up by the installation tooling through RunInstaller, that registers the
 * service to run under LocalSystem and start automatically. After the base install, Install edits
 * the service's registry key under HKLM\System\CurrentControlSet\Services: it sets the
 * description, marks the service as an interactive own-process service, adds a Parameters subkey
 * and then starts the service. Uninstall removes that Parameters subkey before the base uninstall
 * removes the service.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;
namespace ClientService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        /// <summary>
        /// Not added to Installers. It is used only to start the service at the end of Install.
        /// </summary>
        private ServiceController serviceController1;
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceController1 = new System.ServiceProcess.ServiceController();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.Committed += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_Committed);
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "好搭档文件续传客户端服务";
            this.serviceInstaller1.ServiceName = "CyrotoTransferClientService";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // serviceController1
            // 
            this.serviceController1.ServiceName = "CyrotoTransferClientService";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        private void serviceProcessInstaller1_Committed(object sender, InstallEventArgs e)
        {
        }
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);
                // The chain opens each parent key read-only and only the service's own key
                // writable, which is enough to set values and create a subkey there.
                RegistryKey system = Registry.LocalMachine.OpenSubKey("System");
                RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
                RegistryKey services = currentControlSet.OpenSubKey("Services");
                RegistryKey service = services.OpenSubKey(serviceInstaller1.ServiceName, true);
                service.SetValue("Description", "好搭档文件续传客户端服务。");
                // Written as an int (272), so the registry value is a DWORD.
                service.SetValue("Type", (int)(ServiceType.Win32OwnProcess | ServiceType.InteractiveProcess)); // 设置服务类型为交互式服务       
                service.CreateSubKey("Parameters");
                // Starting the service here makes a start failure surface as an install error.
                serviceController1.Start();
            }
            catch (Exception me)
            {
                // Wraps the original exception, using its full text with the stack trace as the
                // new message.
                throw new Exception(me.ToString());
            }


        }
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                RegistryKey system = Registry.LocalMachine.OpenSubKey("System");
                RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
                RegistryKey services = currentControlSet.OpenSubKey("Services");
                RegistryKey service = services.OpenSubKey(serviceInstaller1.ServiceName, true);
                service.DeleteSubKeyTree("Parameters");
            }
            catch (Exception me)
            {
                throw new Exception(me.ToString());
            }
            finally
            {
                // Placed in finally so the base uninstall runs even when the registry step throws,
                // and that exception still propagates afterwards.
                base.Uninstall(savedState);
            }
        }
    }
}
