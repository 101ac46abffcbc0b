namespace CysaTia.Windows;

internal static class InvitationPresentation
{
    /// <summary>
    /// Checked before sending, so a pasted text with spaces or symbols never reaches the account
    /// service.
    /// </summary>
    internal static bool ValidCode(string code)
        => System.Text.RegularExpressions.Regex.IsMatch(code, @"\A[A-Za-z0-9-]{1,64}\z");

    /// <summary>
    /// A null error means the account worker could not be reached, so no server answer exists.
    /// </summary>
    internal static string Failure(string? error, int httpStatus) => error switch
    {
        null => "Não foi possível comunicar com o serviço de conta. Tente novamente.",
        "invalid_invitation" => "Convite inválido. Confira o código e tente novamente.",
        "invitation_used" => "Este convite já foi utilizado.",
        "rate_limited" => "Aguarde um momento antes de tentar novamente.",
        _ when httpStatus is 401 or 403 => "Sua sessão expirou. Entre novamente.",
        _ => "Não foi possível ativar o convite. Tente novamente."
    };
}
