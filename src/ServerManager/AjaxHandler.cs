/*
 * Serves the browser's requests to ServerManager.ashx. Execute picks the operation by the "action"
 * parameter and calls into the application, category, service, certificate and task classes.
 * ProcessRequest then serializes the returned object with UtilsConvert.ConvertJsonNS and writes it
 * as application/json. App and List turn JSON-encoded request fields into objects. Any failure
 * other than a thread abort goes to ErrorManager.ErrorAJAX, and its exception is rethrown unless
 * the response already carries status 555.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using Upd;

namespace ServerManager
{
	/// <summary>
	/// The browser's AJAX calls, ServerManager.ashx?action=...: one action a job. An application
	/// comes as JSON in "app", lists as JSON arrays; the result goes back as JSON, an error as
	/// ErrorManager.ErrorAJAX makes it.
	/// </summary>
	public class AjaxHandler : IHttpHandler, IRequiresSessionState
	{
		/// <summary>
		/// The handler has no instance fields, so ASP.NET may reuse one instance across requests
		/// without their sharing any state.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			try
			{
				string result = UtilsConvert.ConvertJsonNS(Execute(context.Request));
				context.Response.ContentType = "application/json";
				context.Response.Write(result);
			}
			catch (Exception ex) when (!(ex is ThreadAbortException))
			{
				// The filter keeps out ThreadAbortException, which Response.End raises on .NET
				// Framework, so an ended response is not reported again as an error.
				Exception error = ErrorManager.ErrorAJAX(ex);
				// Mono's Response.End in ErrorAJAX doesn't end the request: a marked call has its
				// 555 answer written by then, and an exception would turn it into a 500 page.
				if (context.Response.StatusCode != 555)
					throw error;
			}
		}

		static AppSite App(HttpRequest request)
		{
			return JsonConvert.DeserializeObject<AppSite>(request["app"]);
		}

		static List<string> List(HttpRequest request, string name)
		{
			// An absent field becomes the JSON text "null", so the result is a null list rather
			// than an exception from passing null to the parser.
			return JsonConvert.DeserializeObject<List<string>>(request[name] ?? "null");
		}

		static object Execute(HttpRequest request)
		{
			// Without a "server" field the operations target this machine, which Utils.IsLocal
			// recognises by "local".
			string server = request["server"] ?? "local";
			AppSite app;
			// Matching is case-sensitive; an unknown or missing action reaches the default branch,
			// and its ArgumentException is answered through ErrorAJAX.
			switch (request["action"])
			{
				case "categories":
					return new AppSitesInfo().Categories;
				case "self":
					return new AppSite(true);
				case "versions":
					return App(request).AvailableUpdateVersions();
				case "history":
					return AppSite.GetAppVersionHistory(null, request["product"], request["version"]);
				case "categoryVersions":
					return Category.AvailableUpdateVersions(request["name"], AppSettingsInfo.GetAppSettingsInfo().urlupd);
				case "download":
					app = App(request);
					app.DownLoadNewVersion();
					return app;
				case "install":
					app = App(request);
					app.SaveWebConfig();
					app.Install();
					// The configuration is saved before installing, and the answer is what
					// ExecScript returns rather than the application itself.
					return app.ExecScript();
				case "adjust":
					app = App(request);
					app.AdjustByParams();
					return app;
				case "ssl":
					app = App(request);
					app.SaveSSLFlags();
					return app.ReadSSLFlags();
				case "remove":
					Category.RemoveAppSites(request["name"], request["paths"]);
					return "OK";
				case "logs":
					return App(request).GetLogs();
				case "services":
					return AppSitesInfo.GetWinServices(null, null, null);
				case "serviceStartStop":
					// Only the exact text "true" starts the services; any other value, or none,
					// stops them.
					WinService.StartStopService(server, List(request, "names").ToArray(), request["start"] == "true");
					return "OK";
				case "serviceDelete":
					WinService.DeleteServices(server, List(request, "names").ToArray(), request["removeFolder"] == "true");
					return "OK";
				case "serverInfo":
					return new ServerInfo(server, request["site"]);
				case "certAdd":
					return ServerInfo.SaveCertString(server, request["site"], request["user"], request["pass"], List(request, "certs"));
				case "certRemove":
					ServerInfo.RemoveCertString(server, request["site"], List(request, "certs"));
					return "OK";
				case "certState":
					ServerInfo.StateCertString(server, request["site"], List(request, "certs"));
					return "OK";
				case "certUser":
					ServerInfo.ChangeCertUser(server, request["site"], request["user"], request["pass"], List(request, "certs"));
					return "OK";
				case "rootAdd":
					return ServerInfo.AddRootCert(server, List(request, "certs"));
				case "rootRemove":
					ServerInfo.RemoveRootCert(server, List(request, "serials"));
					return "OK";
				case "taskStart":
					return TaskProccessor.StartTask(request["id"], request["description"], request["file"], request["args"], request["now"] == "true",
						JsonConvert.DeserializeObject<Shedules>(request["shedule"] ?? "null"));
				case "taskGet":
					return TaskProccessor.GetTask(request["id"]);
				case "taskRemove":
					TaskProccessor.RemoveTask(request["id"]);
					return "OK";
				default:
					throw new ArgumentException(string.Format("Неизвестное действие [{0}]", request["action"]));
			}
		}
	}
}
