namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    /// <summary>
    /// Use this interface to manage instances of a managed value
    /// </summary>
    public interface IValue
    {
        /// <summary>
        /// Returns an IValue, so implementations can hand back a masked copy or themselves; callers
        /// should use the returned instance.
        /// </summary>
        IValue Mask();
        /// <summary>
        /// Hook invoked when the value is retrieved; the interface does not fix when that happens.
        /// </summary>
        void OnRetrieve();
        /// <summary>
        /// Hook invoked when the value is updated; pairs with OnRetrieve.
        /// </summary>
        void OnUpdate();
    }
}
