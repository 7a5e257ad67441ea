/*
 * Holds program-wide settings and counters as static fields, so every caller shares the same
 * values.
 */
using System;

namespace App.Data {
	public class AppState {
		public static string Label;
		public static int Index;
		public static int Offset;
		public static int Flags;
		public static int Timeout;
		public static int Usage;
		public static int Level;
		public static int TextLimit;
		public static int TextFlags;
		public static int Buffer;
		public static int Size;
		public static int MaxRetries;
		public static int Height;
		public static int Errors;
		public static int Zone;
		public static int Limit;
		public static int Units;
		public static int Width;
		public static uint Revision;
		public static bool IsActive;
		public static int Count;
		/// <summary>
		/// Instances carry no data of their own; since every field is static, constructing one
		/// changes nothing.
		/// </summary>
		public AppState() {
		}
		/// <summary>
		/// Stays null until some caller assigns a controller, so readers must handle null.
		/// </summary>
		public static MachineController Current = null;
		public static bool IsEnabled = true;
	}
}
