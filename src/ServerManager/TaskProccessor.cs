/*
 * Creates, removes and reads tasks in the Windows Task Scheduler root folder through the
 * TaskScheduler managed library, each task keyed by a caller-given ID. StartTask turns a Shedules
 * value into one trigger plus one program action and registers it, replacing a stopped task of the
 * same ID. It reports problems as a returned message, empty on success. GetTask maps a task's
 * first trigger back into a Shedules value, so both methods use the same encoding of Type as a
 * TaskTriggerType number.
 */
using System;
using Microsoft.Win32.TaskScheduler;

namespace ServerManager
{
    public static class TaskProccessor
    {

        /// <summary>
        /// Returns a message without changing the scheduler when the task is running or no usable
        /// schedule is given.
        /// </summary>
        public static string StartTask(string taskID, string description, string batFile, string args, bool Now, Shedules shedule)
        {
            using (var ts = new TaskService())
            {
                if(ts.RootFolder.Tasks.Exists(taskID))
                {
                    if(ts.RootFolder.Tasks[taskID].State == TaskState.Running)
                    {
                        return "Задача уже запущена. Ожидайте завершения";
                    }
                }

                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = description;

                // A registration trigger fires as soon as the task is registered, so the program
                // starts right away.
                if (Now)
                {

                    td.Triggers.Add(new RegistrationTrigger());

                }
                else
                {
                    if (shedule != null)
                    {
                        // Type holds a TaskTriggerType value as an int, and only one-time, daily,
                        // weekly and monthly triggers are built.
                        switch (shedule.Type)
                        {
                            case (int)TaskTriggerType.Time:
                                td.Triggers.Add(new TimeTrigger(shedule.BeginDateTime));
                                break;
                            case (int)TaskTriggerType.Daily:

                                // Repeats every day from BeginDateTime.
                                td.Triggers.Add(new DailyTrigger(1) {
                                    StartBoundary = shedule.BeginDateTime
                            });
                                break;
                            case (int)TaskTriggerType.Weekly:
                                DayOfWeek dc = shedule.BeginDateTime.DayOfWeek;
                                // DayOfWeek numbers Sunday as 0, while DaysOfTheWeek flags are
                                // powers of two starting at Sunday = 1, so 2 raised to the day
                                // number gives the flag: Wednesday (3) gives 8, the Wednesday
                                // flag. The Sunday passed to the constructor is then replaced, so
                                // the task repeats weekly on BeginDateTime's weekday.
                                short DaysOfWeek = (short)Math.Pow(2,(int)dc);
                                td.Triggers.Add(new WeeklyTrigger(DaysOfTheWeek.Sunday, 1) { StartBoundary = shedule.BeginDateTime,DaysOfWeek= (DaysOfTheWeek)DaysOfWeek });
                                break;
                            case (int)TaskTriggerType.Monthly:
                                // Runs every month on BeginDateTime's day of month.
                                td.Triggers.Add(new MonthlyTrigger(1, MonthsOfTheYear.AllMonths) { StartBoundary = shedule.BeginDateTime,DaysOfMonth = new[]{ shedule.BeginDateTime.Day } });
                                break;
                            default:
                                return string.Format("Данный вид события не поддерживается - {0}", shedule.Type);
                        }
                    }
                    else
                    {
                        return string.Format("Не переданы настройки старта события");
                    }
                }
                // Runs batFile with args and no working directory set.
                td.Actions.Add(new ExecAction(batFile, args, null));


                // Registration happens only after a trigger and an action are set; the early
                // returns leave an existing task as it was. A stopped task with the same ID is
                // deleted just before, so that the registration replaces it.
                ts.RootFolder.DeleteTask(taskID, false);
                ts.RootFolder.RegisterTaskDefinition(taskID, td);
            }
            return string.Empty;

        }

        /// <summary>
        /// Passing true makes the delete throw when no task has this ID.
        /// </summary>
        public static void RemoveTask(string taskID)
        {
            using (var ts = new TaskService())
            {
                ts.RootFolder.DeleteTask(taskID,true);
            }
        }

        /// <summary>
        /// Returns an empty Shedules when no task has the ID. Otherwise Type, BeginDateTime and
        /// Text come from the first trigger only, and Running is set only while the task runs.
        /// </summary>
        public static Shedules GetTask(string taskID)
        {
            Shedules shed = new Shedules();
            using (var ts = new TaskService())
            {
                if (ts.RootFolder.Tasks.Exists(taskID))
                {
                    var task = ts.RootFolder.Tasks[taskID];
                    shed.Type = (int)task.Definition.Triggers[0].TriggerType;
                    shed.BeginDateTime = task.Definition.Triggers[0].StartBoundary;
                    shed.Text = task.Definition.Triggers[0].ToString();
                    if(task.State == TaskState.Running)
                    {
                        shed.Running = true;
                    }
                }
            }
            return shed;
        }
    }
}
