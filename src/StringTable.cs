/// <summary>
/// The program's hidden string table. Its texts are not part of this source: each id stands for itself as a token
/// ("t" followed by the id's digits), so keys, paths and names built from it stay stable and distinct.
/// </summary>
public static class StringTable
{
	public static string grq(int id) => "t" + id;
}
