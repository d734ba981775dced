// Stand-in for the host's plug-in SDK (BelveNex.Plugins.Runtime), which cannot be had here: only
// the members the plug-in's runtimes call, plus AmRuntime, the part of the host that runs a step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelveNex.Plugins.Types;

namespace BelveNex.Plugins.Runtime
{
    /// <summary>Names the class that defines the plug-in; its assembly holds the activities.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public Type DefinedBy { get; set; }
    }

    /// <summary>Ties a runtime class to the activity it executes.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public Type Executes { get; set; }
    }

    public class ExecuteArgs
    {
        public object Binder { get; set; }
    }

    public class BelveNexException : Exception
    {
        public BelveNexException(string message) : base(message) { }
    }

    public class ActivityException : BelveNexException
    {
        public Enum Code { get; private set; }

        public ActivityException(Enum code, string message, params object[] args)
            : base(args == null || args.Length == 0 ? message : string.Format(message, args))
        {
            Code = code;
        }
    }

    /// <summary>
    /// The host side of a plug-in: runs a step's binder through the runtime class that executes
    /// the binder's activity, and keeps what the step logs and the datasets it creates.
    /// </summary>
    public class AmRuntime
    {
        public List<string> LogLines { get; } = new List<string>();
        public Dictionary<string, DataSet> Datasets { get; } = new Dictionary<string, DataSet>();
        public bool IsTaskAborting { get; set; }

        public void Run(object binder)
        {
            Type plugin = GetType().GetCustomAttribute<PluginAttribute>().DefinedBy;
            Type activity = plugin.Assembly.GetTypes().Single(t =>
                typeof(Activity<>).MakeGenericType(binder.GetType()).IsAssignableFrom(t));
            Type runtime = GetType().Assembly.GetTypes().Single(t =>
                t.GetCustomAttribute<ActivityRuntimeAttribute>()?.Executes == activity);
            var step = (ActivityRuntime)Activator.CreateInstance(runtime);
            step.Host = this;
            step.Run(new ExecuteArgs { Binder = binder });
        }
    }

    /// <summary>Base of every step's runtime; its services reach the host that runs it.</summary>
    public abstract class ActivityRuntime
    {
        internal AmRuntime Host = new AmRuntime();

        public int Progress { get; set; }

        public bool IsTaskAborting { get { return Host.IsTaskAborting; } }

        protected abstract void ExecuteStep(ExecuteArgs args);

        internal void Run(ExecuteArgs args)
        {
            ExecuteStep(args);
        }

        public void Log(string format, params object[] args)
        {
            Host.LogLines.Add(args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>Runs the action; an error it throws is logged and the step goes on.</summary>
        public void Muffle(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Host.LogLines.Add("Error: " + e.Message);
            }
        }

        /// <summary>This host keeps no variables: the text is its own value.</summary>
        public string Evaluate(string text)
        {
            return text;
        }

        /// <summary>This host stores passwords in clear.</summary>
        public string Decrypt(string text)
        {
            return text;
        }

        public void CreateDataset(string name, DataSet dataSet)
        {
            Host.Datasets[name] = dataSet;
        }
    }
}
