// Stand-in for the PlayStation Mobile SDK's input and system parameters (Sce.PlayStation.Core.Input,
// Sce.PlayStation.Core.Environment): the buttons that the program names, and the system language taken from
// the process's culture.
using System.Globalization;

namespace Sce.PlayStation.Core.Input
{
	public enum GamePadButtons
	{
		Left = 1 << 0,
		Up = 1 << 1,
		Right = 1 << 2,
		Down = 1 << 3,
		Square = 1 << 4,
		Cross = 1 << 5,
		Circle = 1 << 6,
		Triangle = 1 << 7,
		L = 1 << 8,
		R = 1 << 9,
		Start = 1 << 10,
	}
}

namespace Sce.PlayStation.Core.Environment
{
	public static class SystemParameters
	{
		/// <summary>The language as "ja-JP", "en-US", ...</summary>
		public static string Language
		{
			get { return CultureInfo.CurrentCulture.Name; }
		}
	}
}
