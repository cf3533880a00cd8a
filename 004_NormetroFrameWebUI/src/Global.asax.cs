/*
 * Sets up per-process log4net logging when the application starts; the other application and
 * session event handlers are empty.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Diagnostics;
using log4net;
using log4net.Appender;

namespace Normetro.Frame.WebUI
{
	public class Global : System.Web.HttpApplication
	{
		protected void Application_Start(object sender, EventArgs e)
		{
            // Builds a name from the IIS app-pool id and the process id, for example pool "Shop"
            // and pid 4120 give "Shop_4120", so each worker process can get its own log name.
            string logName = System.Environment.GetEnvironmentVariable("APP_POOL_ID", System.EnvironmentVariableTarget.Process) + "_" + Process.GetCurrentProcess().Id.ToString();
            log4net.GlobalContext.Properties["fname"] = logName;
            // The `fname` global property is set before `Configure`, so appenders created while
            // the configuration is read can already use the value.
            log4net.Config.XmlConfigurator.Configure();
        }

		protected void Session_Start(object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(object sender, EventArgs e)
		{

		}

		protected void Application_Error(object sender, EventArgs e)
		{

		}

		protected void Session_End(object sender, EventArgs e)
		{

		}

		protected void Application_End(object sender, EventArgs e)
		{

		}
	}
}
