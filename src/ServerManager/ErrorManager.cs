/*
 * Collects the messages, help links and stack traces of an exception chain into one report for
 * failed AJAX calls. When the current request is marked as AJAX, the report is written straight
 * into the response with status 555 and the response is ended. Otherwise a WarningException
 * carrying the report is returned for the caller to throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.ComponentModel;

namespace ServerManager
{
    /// <summary>
    /// Логика обработки ошибок страницы
    /// </summary>
    public class ErrorManager
    {
        /// <summary>
        /// Статический метод для обработки исключения аякса
        /// </summary>
        public static Exception ErrorAJAX(Exception ex)
        {
            // An empty additional message adds no extra line.
            return ErrorAJAX(ex, string.Empty);
        }

        /// <summary>
        /// Статический метод для обработки исключения аякса
        /// </summary>
        public static Exception ErrorAJAX(Exception ex, string additionalMessage)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Ошибка AJAX-вызова!");
            try
            {
                if (!string.IsNullOrEmpty(additionalMessage))
                {
                    sb.AppendLine(additionalMessage);
                }

                // Each property is gathered across the whole exception chain. Its heading is
                // written only if at least one exception in the chain has text for it.
                Dictionary<ExLogProperty, string> propData = new Dictionary<ExLogProperty, string>()
                {
                    { ExLogProperty.Message, "СООБЩЕНИЕ:" },
                    { ExLogProperty.HelpLink, "ОПИСАНИЕ:" },
                    { ExLogProperty.StackTrace, "СТЕК:" }
                };

                foreach (var prop in propData)
                {
                    StringBuilder sbEx = new StringBuilder();
                    ErrorAjaxInnerEx(sbEx, ex, prop.Key);

                    if (!string.IsNullOrEmpty(sbEx.ToString()))
                    {
                        sb.AppendLine(prop.Value);
                        sb.Append(sbEx.ToString());
                    }
                }


                // A request counts as AJAX if the extAjax header is "true" or the isAjax parameter
                // is "1".
                if (HttpContext.Current.Request.Headers["extAjax"] == "true" || HttpContext.Current.Request["isAjax"] == "1")
                {
                    string msgLow = ex.Message.ToLower().Trim();
                    // Messages beginning with #err# or #msg#, checked case-insensitively after
                    // trimming, are sent to the client bare instead of as the full report.
                    bool isKS = msgLow.IndexOf("#err#") == 0 || msgLow.IndexOf("#msg#") == 0;

                    HttpContext.Current.Response.ClearContent();
                    HttpContext.Current.Response.StatusCode = 555;
                    HttpContext.Current.Response.StatusDescription = "Internal Error";

                    HttpContext.Current.Response.Write(isKS ? ex.Message : sb.ToString());
                    // Response.End aborts the request thread with ThreadAbortException. The catch
                    // below then appends its message, the exception is re-raised, and the return
                    // is not reached.
                    HttpContext.Current.Response.End();

                }
            }
            catch (Exception ex2)
            {
                // Any failure while building or writing, such as a missing HttpContext, is folded
                // into the report instead of escaping.
                sb.AppendLine(ex2.Message);
            }

            return new WarningException(sb.ToString());
        }

        /// <summary>
        /// Внутренний рекурсивный метод поиска внутренних ошибок
        /// </summary>
        protected static void ErrorAjaxInnerEx(StringBuilder message, Exception ex, ExLogProperty prop)
        {
            // Recursion runs before the current exception is read, so the innermost exception's
            // text comes first. For an outer exception wrapping an inner one, the output lists the
            // inner message and then the outer one.
            if (ex.InnerException != null)
            {
                ErrorAjaxInnerEx(message, ex.InnerException, prop);
            }

            string data = null;

            switch (prop)
            {
                case ExLogProperty.Message: data = ex.Message; break;
                case ExLogProperty.HelpLink: data = ex.HelpLink; break;
                case ExLogProperty.StackTrace: data = ex.StackTrace; break;
                // Unknown property values add nothing.
                default: return;
            }

            if (!string.IsNullOrEmpty(data))
            {
                message.AppendLine(data);
            }
        }

        /// <summary>
        /// Перечень возможных значений для вывода информации об ошибке
        /// </summary>
        protected enum ExLogProperty
        {
            Message,
            HelpLink,
            StackTrace
        }
    }
}
