/*
 * Derives names for registrable algorithm types and picks a parser for raw data. GetParser tries
 * each type that RegistrableAlgorithms.FindAllGlobal returns for an ancestor type. For each, it
 * calls that type's static GetParsingAlgorithm overload matching the data's type, byte array or
 * string, and returns the first non-null result. The search order therefore decides which parser
 * wins when several accept the same data.
 */
using System;
using System.Reflection;

namespace Solrovex.Kernel {

  public static class RegistrableAlgorithmUtils {
    public const string GetParsingAlgorithmMethodName = "GetParsingAlgorithm";


    // Methods //////////////////////////////////////////////////////////////

    public static string GetAlgorithmName(IRegistrableAlgorithm algorithm) {
      ValidationUtils.ObjectHasContent(algorithm, "algorithm");

      // Type.Name has no namespace, so classes with the same simple name in different namespaces
      // get the same algorithm name.
      string name = algorithm.GetType().Name;

      return name;
    }


    public static string GetAlgorithmName(Type algorithmType) {
      ValidationUtils.ObjectHasContent(algorithmType, "algorithmType");

      // This type must implement IRegistrableAlgorithm, otherwise there is
      // no guarantee that the name is meaningful.
      Type interfaceType = typeof(IRegistrableAlgorithm);
      // The instance overload needs no such check, because its parameter type already guarantees
      // the interface.
      if (!interfaceType.IsAssignableFrom(algorithmType)) {
        throw new ValidationException(string.Format("The type \"{0}\" whose algorithm name to get must derive from \"{1}\".", algorithmType.FullName, interfaceType.FullName));
      }

      string name = algorithmType.Name;

      return name;
    }


    public static IParsingAlgorithm GetParser(object data, Type ancestorType) {
      ValidationUtils.BufferOrText(data, "data");

      var types = RegistrableAlgorithms.FindAllGlobal(ancestorType);
      foreach (Type type in types) {
        MethodInfo method = null;

        if (data is byte[]) {
          method = type.GetMethod(GetParsingAlgorithmMethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(byte[]) }, null);
        } else if (data is string) {
          method = type.GetMethod(GetParsingAlgorithmMethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
        } else {
          throw ValidationUtils.Unhandled(data, "data");
        }

        // A failure in one candidate only moves the search on to the next type; exceptions that
        // ExceptionUtils.IsAbort flags are rethrown with their stack trace kept.
        try {
          IParsingAlgorithm algorithm = method.Invoke(null, new object[] {data}) as IParsingAlgorithm;
          if (algorithm != null) {
            return algorithm;
          }
        } catch (Exception exception) {
          if (ExceptionUtils.IsAbort(exception)) {
            throw ExceptionUtils.PreserveStackTrace(exception);
          }
        }
      }

      // Reached when no candidate returned a parser, including when no types were found.
      throw new ValidationException(string.Format("Can't parse the data with a registered algorithm derived from \"{0}\". Make sure that you and your contacts are using the newest version of the application.", ancestorType.FullName));
    }

  }

}
