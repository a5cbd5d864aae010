/*
 * Entry point. It installs a last-chance exception logger, makes sure setting.cfg exists, then
 * exposes a WXService through the command line and blocks in context.Run. After Run returns, it
 * closes the service.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EasyGame;
using System.Threading;

namespace wxTokenService
{
    class Program
    {
        static void Main(string[] args)
        {

            Thread.CurrentThread.Name = "Main";
            var context = new ServiceContext(); 
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs e) =>
            {
                var exp = (Exception)e.ExceptionObject;
                // Each inner exception is logged on the way down. The fatal entry reports only the
                // innermost one, so the outermost exception's own message appears only when it has
                // no inner exception.
                while (exp.InnerException != null)
                {
                    exp = exp.InnerException;
                    Log.Error("Error message: {0}\n\tCall Stack:{1}", exp.Message, exp.StackTrace);
                }
                Log.Fatal("UnhandledException. Error message: {0}\n\tCall Stack:{1}\n\n", exp.Message, exp.StackTrace);

                context.Exit();
            };

            try
            {
                Console.InputEncoding = Encoding.UTF8;
                Console.OutputEncoding = Encoding.UTF8;
                // When Load returns false, Save writes setting.cfg so that a file exists at the
                // next start.
                if(! EasyGame.Configuration<AppSetting>.Load("setting.cfg"))
                    EasyGame.Configuration<AppSetting>.Save("setting.cfg");
               
                var service = new WXService();
                // The ICmdline methods become the commands that the context can invoke on this
                // service instance.
                context.LaunchCmdline(typeof(ICmdline), service);
                context.Run();
                // Close runs only after Run has returned, so the web holder and timers stay alive
                // for the whole run.
                service.Close();

                Log.Info("close the service.");


            }
            catch (Exception e)
            {
                Log.Error("service failed. error:{0}", e.Message);
            }

        }
    }
}
