/*
 * Declares an attribute whose constructor only calls StartupStub.Initialize, whose body is empty.
 */
using System;
using System.Runtime.CompilerServices;
using RuntimeSupport;

namespace System.Runtime.CompilerServices
{
    public sealed class SuppressIldasmAttribute : Attribute
    {
        public SuppressIldasmAttribute() { StartupStub.Initialize(); }
    }
}
