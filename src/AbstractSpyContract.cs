namespace TelsaTra.Mp007
{
    /// <summary>
    /// Contrat d'interface
    /// </summary>
    public abstract class AbstractSpyContract
    {

        /// <summary>
        /// Abstract ctor
        /// </summary>
        protected AbstractSpyContract()
        {

        }
    }
}
