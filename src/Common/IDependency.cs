namespace Common;

/// <summary>
/// Markers that AutofacConfigurationExtensions.AddServices reads to register a class with the
/// matching lifetime, as all the interfaces it implements.
/// </summary>
public interface IScopedDependency
{
}

public interface ITransientDependency
{
}

public interface ISingletonDependency
{
}
