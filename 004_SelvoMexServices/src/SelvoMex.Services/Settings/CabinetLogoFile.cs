using System;

namespace SelvoMex.Services.Settings;

/// <summary>
/// Файл логотипа. <see cref="Content"/> — байты изображения,
/// <see cref="ContentType"/> — MIME-тип.
/// </summary>
public sealed record CabinetLogoFile(ReadOnlyMemory<byte> Content, string ContentType);
