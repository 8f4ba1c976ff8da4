/*
 * Holds three values of any types, exposed as issue, inner and proxy, in an immutable object with
 * value semantics. The constructor fixes the fields, Equals and GetHashCode both use all three in
 * the same order with default comparers, and ToString fills a format text from StringTable.czn
 * with each field's text.
 */
using System;
using System.Collections.Generic;

internal sealed class IssueWrapper<T0, T1, T2>
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 issueValue;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 innerValue;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T2 proxyValue;

	public T0 issue
	{
		get
		{
			return this.issueValue;
		}
	}

	public T1 inner
	{
		get
		{
			return this.innerValue;
		}
	}

	public T2 proxy
	{
		get
		{
			return this.proxyValue;
		}
	}

	[System.Diagnostics.DebuggerHidden]
	public IssueWrapper(T0 _issue, T1 _inner, T2 _proxy)
	{
		this.issueValue = _issue;
		this.innerValue = _inner;
		this.proxyValue = _proxy;
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		IssueWrapper<T0, T1, T2> other = obj as IssueWrapper<T0, T1, T2>;
		if (this == other)
		{
			return true;
		}
		// Same instance returns true; otherwise other must be a non-null instance with identical
		// type arguments and every field equal, where two nulls count as equal.
		return other != null && EqualityComparer<T0>.Default.Equals(this.issueValue, other.issueValue) && EqualityComparer<T1>.Default.Equals(this.innerValue, other.innerValue) && EqualityComparer<T2>.Default.Equals(this.proxyValue, other.proxyValue);
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		// Seed plus issue hash, times -1521134295; plus inner hash, times the same; plus proxy
		// hash, with overflow wrapping.
		int result = 1117096259;
		result = (result + EqualityComparer<T0>.Default.GetHashCode(this.issueValue)) * -1521134295;
		result = (result + EqualityComparer<T1>.Default.GetHashCode(this.innerValue)) * -1521134295;
		return result + EqualityComparer<T2>.Default.GetHashCode(this.proxyValue);
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		IFormatProvider provider = null;
		string text = StringTable.czn(-1881700824);
		object[] array = new object[3];
		// A null field leaves a null entry, which string.Format prints as empty text.
		array[0] = ((this.issueValue != null) ? this.issueValue.ToString() : null);
		array[1] = ((this.innerValue != null) ? this.innerValue.ToString() : null);
		array[2] = ((this.proxyValue != null) ? this.proxyValue.ToString() : null);
		return string.Format(provider, text, array);
	}
}
