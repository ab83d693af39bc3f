using System.Collections.Generic;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Interface for environmental impact visualization providing carbon footprint, energy, and water metrics.
    /// Used for sustainability tracking and environmental impact assessment of computational jobs.
    /// </summary>
    public interface IJobEnvironmentalVisualization
    {
        /// <summary>
        /// Gets the energy consumption in kilowatt-hours (nullable)
        /// </summary>
        double? GetEnergyKwh();

        /// <summary>
        /// Gets the carbon emissions in kilograms of CO2 equivalent (nullable)
        /// </summary>
        double? GetCarbonKgco2e();

        /// <summary>
        /// Gets the water usage in liters (nullable)
        /// </summary>
        double? GetWaterLiters();

        /// <summary>
        /// Gets whether any environmental data is available
        /// </summary>
        bool HasEnvironmentalData();

        /// <summary>
        /// Gets a dictionary of all available environmental metrics
        /// </summary>
        Dictionary<string, double?> GetAllMetrics();
    }
}
