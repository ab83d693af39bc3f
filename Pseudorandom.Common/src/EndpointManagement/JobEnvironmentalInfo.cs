using System.Collections.Generic;

namespace Pseudorandom.Common.EndpointManagement
{
	/// <summary>
	/// Tracks environmental impact metrics for a job execution, including energy consumption,
	/// carbon emissions, water usage, and worker location.
	/// </summary>
	public sealed class JobEnvironmentalInfo : IJobEnvironmentalVisualization
	{
		/// <summary>
		/// Energy consumed by the execution in kilowatt-hours (kWh).
		/// Null if not measured by the endpoint.
		/// </summary>
		public double? EnergyKwh { get; private set; }

		/// <summary>
		/// CO2 equivalent emissions in kilograms (CO2e).
		/// Null if carbon intensity or energy consumption data is not available.
		/// </summary>
		public double? CarbonKgco2e { get; private set; }

		/// <summary>
		/// Volume of water consumed by cooling the infrastructure in liters (l).
		/// Null if not measured by the endpoint if the endpoint has no access to the data and the API or the user does not provide this data manually.
		/// </summary>
		public double? WaterLiters { get; private set; }

		/// <summary>
		/// The geographic location of the worker (datacenter or specific region).
		/// This is the source of truth for the execution environment.
		/// </summary>
		public string WorkerLocation { get; private set; }

		/// <summary>
		/// Initializes a new instance of the JobEnvironmentalInfo class.
		/// </summary>
		public JobEnvironmentalInfo()
		{
			// All metrics start as null, meaning not measured, so HasEnvironmentalData is false
			// until RecordEndpointEnvironmental is called.
			EnergyKwh = null;
			CarbonKgco2e = null;
			WaterLiters = null;
			WorkerLocation = null;
		}

		/// <summary>
		/// Records environmental metrics reported by the endpoint.
		/// </summary>
		/// <param name="energyKwh">Energy consumption in kilowatt-hours</param>
		/// <param name="carbonKgco2e">CO2 emissions in kilograms</param>
		/// <param name="waterLiters">Water consumption in liters</param>
		/// <param name="workerLocation">Geographic location of the worker (datacenter or region)</param>
		public void RecordEndpointEnvironmental(double? energyKwh, double? carbonKgco2e, double? waterLiters, string workerLocation = null)
		{
			// Every call replaces all four values, so passing null for one metric clears a value
			// recorded earlier.
			EnergyKwh = energyKwh;
			CarbonKgco2e = carbonKgco2e;
			WaterLiters = waterLiters;
			WorkerLocation = workerLocation;
		}

		public double? GetEnergyKwh()
		{
			return EnergyKwh;
		}

		public double? GetCarbonKgco2e()
		{
			return CarbonKgco2e;
		}

		public double? GetWaterLiters()
		{
			return WaterLiters;
		}

		/// <summary>
		/// True when any single metric exists. WorkerLocation alone does not count.
		/// </summary>
		public bool HasEnvironmentalData()
		{
			return EnergyKwh.HasValue || CarbonKgco2e.HasValue || WaterLiters.HasValue;
		}

		/// <summary>
		/// Keys match those Job writes to the analytics JSON. Unlike Job, this keeps null entries.
		/// </summary>
		public Dictionary<string, double?> GetAllMetrics()
		{
			return new Dictionary<string, double?>
			{
				["energy_kwh"] = EnergyKwh,
				["carbon_kgco2e"] = CarbonKgco2e,
				["water_l"] = WaterLiters
			};
		}
	}
}
