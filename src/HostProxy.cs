/*
 * Pairs two values of any types, exposed as Host and proxy, in an immutable object compared by
 * value. Equals and GetHashCode use both fields in order with their default comparers, and
 * ToString formats them into text fetched from StringTable.czn.
 */
using System;
using System.Collections.Generic;

internal sealed class HostProxy<T0, T1>
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 hostValue;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 proxyValue;

	public T0 Host
	{
		get
		{
			return this.hostValue;
		}
	}

	public T1 proxy
	{
		get
		{
			return this.proxyValue;
		}
	}

	[System.Diagnostics.DebuggerHidden]
	public HostProxy(T0 _host, T1 _proxy)
	{
		this.hostValue = _host;
		this.proxyValue = _proxy;
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		HostProxy<T0, T1> other = obj as HostProxy<T0, T1>;
		if (this == other)
		{
			return true;
		}
		return other != null
			&& EqualityComparer<T0>.Default.Equals(this.hostValue, other.hostValue)
			&& EqualityComparer<T1>.Default.Equals(this.proxyValue, other.proxyValue);
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		// The seed plus the first hash is multiplied by -1521134295, wrapping on overflow, and
		// then the second hash is added. Because only the first is scaled, (a, b) and (b, a)
		// normally hash differently.
		return (-1964956012 + EqualityComparer<T0>.Default.GetHashCode(this.hostValue)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this.proxyValue);
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		IFormatProvider provider = null;
		string text = StringTable.czn(-1881701019);
		object[] array = new object[2];
		array[0] = ((this.hostValue != null) ? this.hostValue.ToString() : null);
		array[1] = ((this.proxyValue != null) ? this.proxyValue.ToString() : null);
		return string.Format(provider, text, array);
	}
}
