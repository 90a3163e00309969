using System;
using JetBrains.Annotations;

namespace CreatureManager;

/// <summary>
///     Apply the internal name to a creature/character.
///     For very easy naming.
/// </summary>
public class InternalName(string internalName) : Attribute
{
    /// <summary>
    /// Keeps the constructor argument exactly as given, without any check.
    /// </summary>
    public readonly string internalName = internalName;
}
