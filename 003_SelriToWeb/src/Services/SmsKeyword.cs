namespace SelriTo.Web.Services;

/// <summary>A consent keyword recognised in an inbound SMS.</summary>
public enum SmsKeyword { None, OptOut, OptIn }
