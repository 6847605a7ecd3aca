/*
 * Keeps a list of random, distinct classifier strings whose target size is ClassifiersCount. The
 * constructor picks a random initial size within the initial range and fills the list. Both
 * serialization hooks refill it, so raising the count takes effect at the next serialization or
 * load.
 */
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class FillerUpnClassifiersConfiguration : IDocument
{
    public const int ClassifiersCountMin = 0;
    public const int ClassifiersCountMax = 500;
    public const int ClassifiersCountInitialMin = 5;
    public const int ClassifiersCountInitialMax = 10;

    private int     _ClassifiersCount;
    private Strings _Classifiers = new();



    public FillerUpnClassifiersConfiguration()
    {
        ClassifiersCount = EntropyPool.GetInt(ClassifiersCountInitialMin, ClassifiersCountInitialMax);
        FillClassifiersList();
    }



    [Serialize]
    public int ClassifiersCount
    {
        get => _ClassifiersCount;
        set
        {
            ValidationUtils.Integer(value, ClassifiersCountMin, ClassifiersCountMax, nameof(ClassifiersCount));
            _ClassifiersCount = value;
        }
    }
    [Serialize]
    public Strings Classifiers
    {
        get => _Classifiers;
        set
        {
            ValidationUtils.ObjectHasContent(value, nameof(Classifiers));
            _Classifiers = value;
        }
    }



    /// <summary>
    /// Draws until it gets a value not already in the list, so each added classifier is distinct.
    /// </summary>
    private string GenerateRandomClassifier()
    {
        string randomClassifier;
        do
        {
            randomClassifier = EntropyPool.GetText16(128);
        } while (Classifiers.ContainsKey(randomClassifier));
        return randomClassifier;
    }

    #region Serialization

    protected virtual void Serializing() => FillClassifiersList();
    protected virtual void Deserialized() => FillClassifiersList();

    #endregion



    public void FillClassifiersList()
    {
        // Only ever grows the list. With a count of 7 and 3 entries, 4 are added; with a count of
        // 7 and 9 entries, nothing is removed.
        int countToBeAdded = ClassifiersCount - Classifiers.Count;
        if (countToBeAdded <= 0)
            return;

        // Fill the classifiers list to the specified size:
        for (int i = 0; i < countToBeAdded; i++)
        {
            Classifiers.Add(GenerateRandomClassifier());
        }
    }
}
