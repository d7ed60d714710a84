/*
 * Exception carrying a numeric error code alongside its message.
 */
using System;
using System.Web.Script.Serialization;

public sealed class WalletRpcException : Exception
{
    public int Code;
    public WalletRpcException(int code, string message) : base(message) { Code=code; }
}
