/*
 * Maps objects between types: into a new TTo, into an existing target, or with extra Types.
 * Precompile prepares a pair of types.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Clone
{
    public interface ICloneManager
    {
        TTo MapTo<TTo>(object o);

        object MapTo(object source, object target);

        object MapTo(object source, object target, params Type[] attribute);

        void Precompile(Type sourceType, Type destinationType);
    }
}
