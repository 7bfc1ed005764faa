/*
 * OWIN startup for the waiter web server. Configuration first makes sure an HTTP URL reservation
 * exists for the configured port, using netsh. If that fails it throws before any route is set up.
 * It then maps routes so that EGift/orders/{guid}/checkin reaches EGiftController.Post with id and
 * name, and adds a middleware that stamps a wildcard CORS header on responses.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Owin;
using Owin;
using Resto.Front.Api;
using System.Web.Http;
using Resto.Front.Api.Attributes.JetBrains;

namespace Get.Front.Plugins.EGift.WaiterApi
{
    /// <summary>
    /// Tells code analysis that the class and its members are called through reflection rather than
    /// directly.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers | ImplicitUseTargetFlags.Itself)]
    public class WebServer
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            CheckAndReservePort();
            var config = new HttpConfiguration();
            
            config.Routes.MapHttpRoute(
                "DefaultApi",
                "{controller}/{action}/{id}/{name}",
                new { id = RouteParameter.Optional, name = RouteParameter.Optional }
            );

            // Registered before UseWebApi so that the header is set before Web API handles and
            // writes each response.
            appBuilder.Use(async (context, next) =>
            {
                context.Response.Headers["Access-Control-Allow-Origin"] = "*";
                await next();
            });

            appBuilder.UseWebApi(config);
        }

        private static void CheckAndReservePort()
        {
            var command = @"/c %SystemRoot%\System32\netsh.exe http show urlacl";
            var result = GetStringAfterDecoding(
                SendCommand(command)
            );
            var culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
            if (!result.Contains($"http://*:{Properties.AppSettings.Default.WaiterWebServerPort}/") &&
                !result.Contains($"https://*:{Properties.AppSettings.Default.WaiterWebServerPort}/"))
            {
                PluginContext.Log.Warn(
                    $"Port not reserved. Start reserving port {Properties.AppSettings.Default.WaiterWebServerPort}...");
                // The built-in group name is localized, so a ru-RU terminal needs the Russian
                // account name.
                var user = (culture.Name.ToLower() == "ru-ru") ? "Все" : "Everyone";
                command =
                    $@"/c %SystemRoot%\System32\netsh.exe http add urlacl url=http://*:{Properties.AppSettings.Default.WaiterWebServerPort}/ user={user}";                
                result = GetStringAfterDecoding(
                    SendCommand(command)
                );
                PluginContext.Log.Info(result);
                var successReserved = result == "Резервирование URL-адрес добавлено успешно" ?
                    "Резервирование URL-адрес добавлено успешно" : "URL reservation successfully added";
                // Output without the expected success phrase is treated as failure, and netsh's
                // own text becomes the exception message.
                if (!result.Contains(successReserved))
                {
                    // Substring(3) drops the leading "/c " so that only the netsh command line is
                    // logged.
                    PluginContext.Log.Info("Sended command: " + command.Substring(3));
                    throw new Exception(result);
                }                    
            }
        }

        private static string GetStringAfterDecoding(string output)
        {
            // Treats the captured text as code-page 1251 characters and re-reads their bytes as
            // IBM866, the console code page, so Cyrillic netsh output becomes readable.
            var decodedBytes = Encoding.GetEncoding(1251).GetBytes(output);
            return Encoding.GetEncoding("IBM866").GetString(decodedBytes);
        }

        private static string SendCommand(string command)
        {
            using var process = new Process
            {
                StartInfo =
                {
                    FileName = "cmd",
                    Arguments = command,
                    Verb = "runas",
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            process.Start();
            // Output is read to the end before WaitForExit so a full pipe cannot leave the child
            // waiting; the trimmed text is what the callers match against.
            var result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return result.Trim();
        }
    }
}
