using IxleVel.Agent.Core.Labelling;

namespace IxleVel.LocalStore;

/// <summary>
/// An applied assignment paired with its label definition.
/// </summary>
public sealed record EffectiveAssignment(LabelAssignment Assignment, Label Label);
