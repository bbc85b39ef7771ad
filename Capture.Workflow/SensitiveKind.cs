namespace Capture.Workflow;

/// <summary>
/// 検知する個人情報の種類。並び順がそのまま優先度（先のものほど強い。重なった範囲はこの順で種類を決める）。
/// </summary>
public enum SensitiveKind { MyNumber, CreditCard, Email, Phone, PostalCode, IpAddress, PersonName, LabeledField, Keyword, Url }
