namespace PrintAgent;

/// <summary>Lỗi trả về: mã HTTP, mã lỗi và thông điệp.</summary>
public sealed record LabelError(int Http, string Code, string Message);
