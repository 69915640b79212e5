namespace Faturacao.API
{
    /// <summary>
    /// Base of the store classes kept through DB.GetSession(); holds the school's connection
    /// string that every API class is built with.
    /// </summary>
    public abstract class API
    {
        protected string IdentCnn;

        protected API(string identCnn)
        {
            IdentCnn = identCnn;
        }
    }
}
