/*
 * Holds the active standards profile; assigning null replaces it with a fresh default, so
 * ActiveProfile never returns null.
 */
using RalroLix.FamilyManager.Health.Models;

namespace App.FamilyAnalysis;

public class StandardsProfileProvider
{
    private HealthStandardsProfile activeProfile = new HealthStandardsProfile();

    public HealthStandardsProfile ActiveProfile
    {
        get => activeProfile;
        set => activeProfile = value ?? new HealthStandardsProfile();
    }
}
