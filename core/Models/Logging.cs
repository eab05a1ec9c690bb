namespace Garmerio.Core.Models.Logging
{
	public enum Activity
	{
		View = 3,
		SignUp = 5,
		SignIn = 6
	}
}
