using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace swanbrowser.Tests {
	// Reaches the program's private members the way its own code does, so that tests run through them.
	static class Reach {
		const BindingFlags ALL = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Reach).Assembly.Location), "../../../.."));

		public static object Call(object target, string name, params object[] args) {
			Type t = target as Type ?? target.GetType();
			return t.GetMethod(name, ALL).Invoke(target is Type ? null : target, args);
		}

		public static void Set(object target, string name, object value) {
			Type t = target as Type ?? target.GetType();
			t.GetField(name, ALL).SetValue(target is Type ? null : target, value);
		}

		public static object Get(object target, string name) {
			return target.GetType().GetField(name, ALL).GetValue(target);
		}

		// What Program.Main does before it reads the settings files.
		public static void InitialSetting() {
			Set(typeof(Program), "logLockObj", new object());
			Call(typeof(Program), "setInitialSetting");
		}
	}
}
