// The host's part for the program's tests: Main run once through the JavaCore stand-in, and small builders of
// the game's classes, objects and methods.
using System.Collections;
using System.Collections.Generic;
using System.Text;
using iAppli;
using JavaCore;
using JavaCore.VM;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
	static RegisteredTitle[] titles;

	static Game()
	{
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	}

	/// <summary>What Main registered: 0 Eringya, 1 Jigoku, 2 Poitto.</summary>
	public static RegisteredTitle[] Titles
	{
		get {
			if (titles == null) {
				AppMain.Main(new string[0]);
				titles = AppBase.Titles;
			}
			return titles;
		}
	}

	public static Environment Env()
	{
		return new Environment(new VirtualMachine());
	}

	public static JavaClass Class(int fields, int statics = 0, int constants = 0, int methods = 0)
	{
		return new JavaClass(fields, statics, constants, methods);
	}

	public static JavaObject Obj(JavaClass cls, params (int index, object value)[] fields)
	{
		JavaObject o = new JavaObject(cls);
		foreach (var f in fields)
			o.fields[f.index].SetObject(f.value);
		return o;
	}

	public static JavaObject Str(Environment env, string text)
	{
		return new JavaObject(env.vm.StringClass, text);
	}

	public static string Text(object str)
	{
		return str == null ? null : new string(((JavaObject)str).fields[0].GetCharArray());
	}

	/// <summary>Pushes the arguments and runs the native registered under <paramref name="signature"/>.</summary>
	public static void Call(Environment env, int title, string signature, params object[] args)
	{
		foreach (object a in args)
			env.DataStack.Push(a);
		env.ExecuteFromNative(Titles[title].Natives[signature]);
	}

	/// <summary>The text as the game holds it: its Shift-JIS bytes, one char each.</summary>
	public static string Sjis(string text)
	{
		return Encoding.Latin1.GetString(Encoding.GetEncoding(932).GetBytes(text));
	}

	/// <summary>Posts to a title's proxy: the query as name, value pairs.</summary>
	public static byte[] Post(int title, string url, params string[] query)
	{
		Hashtable q = new Hashtable();
		for (int i = 0; i < query.Length; i += 2)
			q[query[i]] = query[i + 1];
		return Titles[title].Proxy(Env(), url, q);
	}
}

/// <summary>A game method that logs its name and arguments and pushes its result, if any.</summary>
class Recorder : Method
{
	readonly List<(string name, object[] args)> log;
	readonly string name;
	readonly int argc;
	readonly object result;

	public Recorder(List<(string, object[])> log, string name, int argc, object result = null) : base(1)
	{
		this.log = log;
		this.name = name;
		this.argc = argc;
		this.result = result;
	}

	public override void Execute(Environment env)
	{
		object[] args = new object[argc];
		for (int i = argc - 1; i >= 0; i--)
			args[i] = env.DataStack.Pop();
		log.Add((name, args));
		if (result != null)
			env.DataStack.Push(result);
	}
}
