/// <summary>
/// The program's hidden strings looked up by hash. Their texts are not part of this source: each hash stands for
/// itself as a token ("h" followed by the hash's digits).
/// </summary>
public static class StringEncryptor
{
	public static string GetStringFromHash(long hash) => "h" + hash;
}
