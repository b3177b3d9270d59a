// Stand-in for JavaCore's host, the i-appli emulator that runs the titles: AppBase.Run does the registering
// part and no more. Per title it calls the natives and HTTP callbacks, keeps what they registered and returned
// (AppBase.Titles), and prints it. No game bytecode runs: that is the emulator's.
using System;
using System.Collections;
using System.Collections.Generic;
using JavaCore.VM;
using Sce.PlayStation.Core.Input;

namespace JavaCore.Platform
{
	public enum TDevice { DocomoSh }
}

namespace JavaCore
{
	/// <summary>The running thread's state that natives see.</summary>
	public class Environment
	{
		public readonly VirtualMachine vm;
		public readonly DataStack DataStack = new DataStack();
		public Frame current;

		public Environment(VirtualMachine vm)
		{
			this.vm = vm;
		}

		public void ExecuteFromNative(Method m)
		{
			m.Execute(this);
		}
	}

	/// <summary>Answers a title's HTTP post locally: the reply's bytes.</summary>
	public delegate byte[] ProxyHttpPostCallback(Environment env, string url, Hashtable query);

	/// <summary>Registers C# replacements for Java methods, keyed by "class.name(descriptor)".</summary>
	public delegate bool OverrideMethodsCallback(Dictionary<string, Method> natives);

	/// <summary>Registers the paths answered locally and returns the proxy that answers them.</summary>
	public delegate ProxyHttpPostCallback HttpPathsCallback(Dictionary<string, string> https);

	public class KeyInput
	{
		public readonly GamePadButtons Button;
		public readonly char Key;

		public KeyInput(GamePadButtons button, char key)
		{
			Button = button;
			Key = key;
		}
	}

	public class AppInfo
	{
		public string ApplicationTokn;
		public string[] ScoreboardTokns;
		public Platform.TDevice Device;
		public bool PowNoUse;
		public string[] DefinedFontTexts;
		public char[] DefinedFontChars;
		public bool DirKeysToTenKeys;
		public KeyInput[] OnScreenCtrlKeys;
		public int[] AnalogKey;
		public bool AnalogKeyLeftPulsUse;
		public bool DrawSkip;
		public OverrideMethodsCallback MethodCb;
		public HttpPathsCallback HttpCb;
		public iGraphics.Config GraphicsConfig;
	}

	/// <summary>What the host registered for one title.</summary>
	public class RegisteredTitle
	{
		public AppInfo Info;
		public Dictionary<string, Method> Natives = new Dictionary<string, Method>();
		public Dictionary<string, string> HttpPaths = new Dictionary<string, string>();
		public ProxyHttpPostCallback Proxy;
	}

	public class AppBase : IDisposable
	{
		/// <summary>What the last Run registered.</summary>
		public static string Creator;
		public static string Title;
		public static RegisteredTitle[] Titles;

		public void Run(string creator, string title, AppInfo[] infos, int option)
		{
			Creator = creator;
			Title = title;
			Titles = new RegisteredTitle[infos.Length];
			Console.WriteLine(creator + " / " + title);
			for (int i = 0; i < infos.Length; i++) {
				RegisteredTitle t = new RegisteredTitle { Info = infos[i] };
				if (infos[i].MethodCb != null)
					infos[i].MethodCb(t.Natives);
				t.Proxy = infos[i].HttpCb(t.HttpPaths);
				Titles[i] = t;
				Console.WriteLine("title " + (i + 1) + " (" + infos[i].Device + ")");
				foreach (string signature in t.Natives.Keys)
					Console.WriteLine("  native " + signature);
				foreach (KeyValuePair<string, string> path in t.HttpPaths)
					Console.WriteLine("  http " + path.Value + " " + path.Key);
			}
		}

		public void Dispose()
		{
		}
	}
}
