/*
 * TimerTask calls the delegate stored in Temporizador on every read, or returns a completed task
 * when none is set.
 */
using System;
using System.Threading.Tasks;

namespace EvteNix.Synchronizations
{
    public static class Settings
    {
        public static Func<Task> Temporizador;

        public static Task TimerTask
        {
            get { return Temporizador != null ? Temporizador() : Task.CompletedTask; }
        }
    }
}
