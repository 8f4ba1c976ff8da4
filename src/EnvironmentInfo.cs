/*
 * Bundles nine values of any types into one immutable object compared by value; the field names
 * point to run details such as versions, product and exe names, operating system, OS and process
 * bitness, runtime version and a start time. The constructor stores each argument in a readonly
 * field and the properties only hand those fields back. Equals, GetHashCode and ToString all walk
 * the same nine fields in declaration order. As a result, two instances built from equal arguments
 * compare equal, hash alike and print alike.
 */
using System;
using System.Collections.Generic;

internal sealed class EnvironmentInfo<T0, T1, T2, T3, T4, T5, T6, T7, T8>
{
	/// <summary>
	/// Every field is hidden from the debugger; the public property for each one shows the same
	/// value there instead.
	/// </summary>
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 productVersion;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 fileVersion;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T2 productName;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T3 exeName;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T4 operatingSystem;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T5 is64BitOs;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T6 is64BitProcess;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T7 dotnetVersion;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T8 startUtc;

	/// <summary>
	/// Properties have no setters, so whatever the constructor stored stays fixed for the life of
	/// the object.
	/// </summary>
	public T0 product_version
	{
		get
		{
			return this.productVersion;
		}
	}

	public T1 file_version
	{
		get
		{
			return this.fileVersion;
		}
	}

	public T2 product_name
	{
		get
		{
			return this.productName;
		}
	}

	public T3 exe_name
	{
		get
		{
			return this.exeName;
		}
	}

	public T4 OperatingSystem
	{
		get
		{
			return this.operatingSystem;
		}
	}

	public T5 Is64BitOs
	{
		get
		{
			return this.is64BitOs;
		}
	}

	public T6 is_64_process
	{
		get
		{
			return this.is64BitProcess;
		}
	}

	public T7 dotnet
	{
		get
		{
			return this.dotnetVersion;
		}
	}

	public T8 start_utc
	{
		get
		{
			return this.startUtc;
		}
	}

	/// <summary>
	/// Arguments map one to one onto the fields in parameter order with no checks, so null or
	/// default values are stored as given.
	/// </summary>
	[System.Diagnostics.DebuggerHidden]
	public EnvironmentInfo(T0 _productVersion, T1 _fileVersion, T2 _productName, T3 _exeName, T4 _os, T5 _is64Os, T6 _is64Process, T7 _dotnet, T8 _startUtc)
	{
		this.productVersion = _productVersion;
		this.fileVersion = _fileVersion;
		this.productName = _productName;
		this.exeName = _exeName;
		this.operatingSystem = _os;
		this.is64BitOs = _is64Os;
		this.is64BitProcess = _is64Process;
		this.dotnetVersion = _dotnet;
		this.startUtc = _startUtc;
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		EnvironmentInfo<T0, T1, T2, T3, T4, T5, T6, T7, T8> other = obj as EnvironmentInfo<T0, T1, T2, T3, T4, T5, T6, T7, T8>;
		// The same instance returns true at once; a null or differently typed obj makes other
		// null, which then fails the null test below.
		if (this == other)
		{
			return true;
		}
		// Fields are compared in declaration order with each type's default comparer, stopping at
		// the first mismatch; two null fields count as equal. Instances with different type
		// arguments are never equal because the cast above yields null.
		return other != null
			&& EqualityComparer<T0>.Default.Equals(this.productVersion, other.productVersion)
			&& EqualityComparer<T1>.Default.Equals(this.fileVersion, other.fileVersion)
			&& EqualityComparer<T2>.Default.Equals(this.productName, other.productName)
			&& EqualityComparer<T3>.Default.Equals(this.exeName, other.exeName)
			&& EqualityComparer<T4>.Default.Equals(this.operatingSystem, other.operatingSystem)
			&& EqualityComparer<T5>.Default.Equals(this.is64BitOs, other.is64BitOs)
			&& EqualityComparer<T6>.Default.Equals(this.is64BitProcess, other.is64BitProcess)
			&& EqualityComparer<T7>.Default.Equals(this.dotnetVersion, other.dotnetVersion)
			&& EqualityComparer<T8>.Default.Equals(this.startUtc, other.startUtc);
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		// Starts from a fixed seed, then for each of the first eight fields adds that field's hash
		// and multiplies by -1521134295, wrapping on overflow in an unchecked context; the last
		// field is only added. Earlier fields are multiplied more times, so swapping two field
		// values normally changes the result. A null field adds 0, and instances that are Equal
		// always hash alike since both methods use the same comparers.
		int result = 19809092;
		result = (result + EqualityComparer<T0>.Default.GetHashCode(this.productVersion)) * -1521134295;
		result = (result + EqualityComparer<T1>.Default.GetHashCode(this.fileVersion)) * -1521134295;
		result = (result + EqualityComparer<T2>.Default.GetHashCode(this.productName)) * -1521134295;
		result = (result + EqualityComparer<T3>.Default.GetHashCode(this.exeName)) * -1521134295;
		result = (result + EqualityComparer<T4>.Default.GetHashCode(this.operatingSystem)) * -1521134295;
		result = (result + EqualityComparer<T5>.Default.GetHashCode(this.is64BitOs)) * -1521134295;
		result = (result + EqualityComparer<T6>.Default.GetHashCode(this.is64BitProcess)) * -1521134295;
		result = (result + EqualityComparer<T7>.Default.GetHashCode(this.dotnetVersion)) * -1521134295;
		return result + EqualityComparer<T8>.Default.GetHashCode(this.startUtc);
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		// A null provider makes string.Format use the current culture.
		IFormatProvider provider = null;
		// The format text comes from StringTable.czn; string.Format throws FormatException if it
		// names an argument index above 8.
		string text = StringTable.czn(-1881701141);
		object[] array = new object[9];
		// Null fields become null entries, which string.Format prints as empty text; for
		// value-type arguments the null test is always true, so ToString is called.
		array[0] = ((this.productVersion != null) ? this.productVersion.ToString() : null);
		array[1] = ((this.fileVersion != null) ? this.fileVersion.ToString() : null);
		array[2] = ((this.productName != null) ? this.productName.ToString() : null);
		array[3] = ((this.exeName != null) ? this.exeName.ToString() : null);
		array[4] = ((this.operatingSystem != null) ? this.operatingSystem.ToString() : null);
		array[5] = ((this.is64BitOs != null) ? this.is64BitOs.ToString() : null);
		array[6] = ((this.is64BitProcess != null) ? this.is64BitProcess.ToString() : null);
		array[7] = ((this.dotnetVersion != null) ? this.dotnetVersion.ToString() : null);
		array[8] = ((this.startUtc != null) ? this.startUtc.ToString() : null);
		return string.Format(provider, text, array);
	}
}
