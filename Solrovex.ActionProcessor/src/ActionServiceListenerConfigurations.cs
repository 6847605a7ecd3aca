using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

/// <summary>
/// Listener settings keyed by port, so each port has at most one entry.
/// </summary>
public class ActionServiceListenerConfigurations : KernelSortedList<int, ActionServiceListenerConfiguration>
{
    public ActionServiceListenerConfigurations() : base(IntComparer.Instance)
    { }



    public override int GetKey(ActionServiceListenerConfiguration item)
    {
        ValidationUtils.ObjectHasContent(item);
        return item.ProcessingPort;
    }
    /// <summary>
    /// Returns null when the list is empty. With equal creation times, &gt;= makes the last one in
    /// port order win.
    /// </summary>
    public ActionServiceListenerConfiguration GetMostRecent()
    {
        DateTime mostRecentCreationTime = DateTime.MinValue;
        ActionServiceListenerConfiguration mostRecentConfiguration = null;

        // Loop through all listener configurations:
        foreach (ActionServiceListenerConfiguration configuration in this)
        {
            // Keep track of the configuration that was created most recently:
            if (configuration.CreationTime >= mostRecentCreationTime)
            {
                mostRecentCreationTime = configuration.CreationTime;
                mostRecentConfiguration = configuration;
            }
        }

        // Return the configuration that was created most recently:
        return mostRecentConfiguration;
    }
    /// <summary>
    /// Makes the port the most recent listener; with removeOlderProcessingPorts it also drops every
    /// other port.
    /// </summary>
    public ActionServiceListenerConfiguration AddOrUpdateAsMostRecent(ushort processingPort,
        bool removeOlderProcessingPorts)
    {
        ValidationUtils.Integer(processingPort, 1, ushort.MaxValue, nameof(processingPort));

        // Try to get the processing port's listener configuration:
        ActionServiceListenerConfiguration newListenerConfiguration;
        // Known port that is not newest: replace it with a copy stamped now. Clear happens first,
        // so AddOrReplace then simply adds.
        if (this[processingPort] is ActionServiceListenerConfiguration listenerConfiguration)
        {
            // Check if the processing port's listener configuration is already the most recent:
            if (listenerConfiguration != GetMostRecent())
            {
                // Check if some other processing ports need to be removed:
                if (removeOlderProcessingPorts)
                    Clear();

                // Create an updated copy of the processing port's listener configuration:
                newListenerConfiguration = ActionServiceListenerConfiguration.CreateWithPort(listenerConfiguration, processingPort);

                // Add or update the new configuration:
                AddOrReplace(listenerConfiguration, newListenerConfiguration);
                return newListenerConfiguration;
            }
            // Already newest: only prune the others, and keep the same instance.
            if (removeOlderProcessingPorts)
            {
                Clear();
                Add(listenerConfiguration);
            }

            // Just return the most recent listener configuration. No update is necessary at all.
            return listenerConfiguration;
        }

        // Use the most recent listener configuration to use as a basis for the new one:
        listenerConfiguration = GetMostRecent();

        // Check if some other processing ports need to be removed:
        if (removeOlderProcessingPorts)
            Clear();

        // Create a copy of the most recent listener configuration:
        newListenerConfiguration = ActionServiceListenerConfiguration.CreateWithPort(listenerConfiguration, processingPort);

        // Add the new listener configuration:
        Add(newListenerConfiguration);
        return newListenerConfiguration;
    }
}
