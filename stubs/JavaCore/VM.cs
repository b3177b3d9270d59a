// Stand-in for JavaCore, the i-appli Java VM: only the data model that the program's natives read and write
// (classes, objects, slots, methods, the operand stack and frames). It runs no bytecode.
using System;
using System.Collections.Generic;

namespace JavaCore.VM
{
	/// <summary>A field, constant or local: holds an int, an array (kept as itself) or an object.</summary>
	public class Slot
	{
		private object value;

		public int GetInt() { return value == null ? 0 : Convert.ToInt32(value); }
		public void SetInt(int v) { value = v; }
		public int[] GetIntArray() { return (int[])value; }
		public void SetIntArray(int[] v) { value = v; }
		public byte[] GetByteArray() { return (byte[])value; }
		public void SetByteArray(byte[] v) { value = v; }
		public char[] GetCharArray() { return (char[])value; }
		public void SetCharArray(char[] v) { value = v; }
		public object GetObject() { return value; }
		public void SetObject(object v) { value = v; }
		public object[] GetObjectArray() { return (object[])value; }
		public void SetObjectArray(object[] v) { value = v; }

		internal static Slot[] Allocate(int count)
		{
			Slot[] slots = new Slot[count];
			for (int i = 0; i < count; i++)
				slots[i] = new Slot();
			return slots;
		}
	}

	public class JavaClass
	{
		public readonly int fields_count;
		public Slot[] static_fields;
		public Slot[] constants;
		public Method[] methods;
		public JavaClass super;

		public JavaClass(int fieldsCount, int staticFieldsCount, int constantsCount, int methodsCount)
		{
			fields_count = fieldsCount;
			static_fields = Slot.Allocate(staticFieldsCount);
			constants = Slot.Allocate(constantsCount);
			methods = new Method[methodsCount];
		}
	}

	public class JavaObject
	{
		public JavaClass jc;
		public Slot[] fields;

		/// <summary>A new instance of <paramref name="cls"/>, its fields at their defaults.</summary>
		public JavaObject(JavaClass cls)
		{
			jc = cls;
			fields = Slot.Allocate(cls.fields_count);
		}

		/// <summary>A java.lang.String: value char[], offset, count.</summary>
		public JavaObject(JavaClass stringClass, string text) : this(stringClass)
		{
			fields[0].SetCharArray(text.ToCharArray());
			fields[1].SetInt(0);
			fields[2].SetInt(text.Length);
		}
	}

	public abstract class Method
	{
		public ushort access_flags;
		public int parameters_size;
		public int parameters_real_size;
		public JavaClass jc;

		protected Method(ushort accessFlags)
		{
			access_flags = accessFlags;
		}

		public abstract void Execute(Environment env);
	}

	/// <summary>The operand stack.</summary>
	public class DataStack
	{
		private readonly Stack<object> items = new Stack<object>();

		public void Push(int value) { items.Push(value); }
		public void Push(object value) { items.Push(value); }
		public object Pop() { return items.Pop(); }
		public int PopInt() { return Convert.ToInt32(items.Pop()); }
	}

	public class Frame
	{
		public Method method;
		public Slot[] locals;

		public Frame(Method method, int localsCount)
		{
			this.method = method;
			locals = Slot.Allocate(localsCount);
		}
	}

	public class VirtualMachine
	{
		public readonly JavaClass StringClass = new JavaClass(3, 0, 0, 0);
	}
}
