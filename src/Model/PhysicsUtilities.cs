/*
 * Converts between Celsius and Fahrenheit and derives absolute humidity and dew point from air
 * temperature and relative humidity. Each humidity calculation first brings the input to Celsius
 * and computes the vapor pressure in hPa. That pressure then feeds the absolute humidity formula
 * and, for the dew point, the inverse of the same vapor pressure curve.
 */
using System;

namespace Cyviria.MostraLog.Model
{
    static class PhysicsUtilities
    {
        /// <summary>
        /// Subtracting this from a Celsius value gives kelvin, e.g. 20 °C becomes 293.15.
        /// </summary>
        private const double TempAbsoluteZero = -273.15;
        private const double TempLargerEqualZeroA = 7.5;
        private const double TempLargerEqualZeroB = 237.3;
        private const double TempSmallerZeroWaterA = 7.6;
        private const double TempSmallerZeroWaterB = 240.7;
        private const double TempSmallerZeroIceA = 9.5;
        private const double TempSmallerZeroIceB = 265.5;
        private const double UniversalGasConstant = 8314.3;
        private const double MolecularWeightWaterVapor = 18.016;

        public static double CelsiusToFahrenheit(double celsius)
        {
            return (celsius * (9.0 / 5.0)) + 32.0;
        }

        public static double FahrenheitToCelsius(double fahrenheit)
        {
            return (fahrenheit - 32.0) * (5.0 / 9.0);
        }

        /// <summary>
        /// When the units differ, a Celsius input goes to Fahrenheit and any other input is treated
        /// as Fahrenheit and converted to Celsius.
        /// </summary>
        public static double ConvertTemperature(double temperature, TemperatureUnit fromUnits, TemperatureUnit toUnits)
        {
            if (fromUnits == toUnits)
                return temperature;

            if (fromUnits == TemperatureUnit.Celsius)
                return CelsiusToFahrenheit(temperature);

            return FahrenheitToCelsius(temperature);
        }

        public static double CalculateAbsHumidity(double temp, TemperatureUnit units, double humidityRelative)
        {
            var tempInCelsius = units == TemperatureUnit.Celsius ? temp : FahrenheitToCelsius(temp);
            var vapor = CalculateVaporPressure(tempInCelsius, humidityRelative);
            return CalculateAbsHumidity(tempInCelsius, vapor);
        }

        /// <summary>
        /// Worked example at 20 °C and 50 %: vapor is about 11.69 hPa and absolute humidity about
        /// 8.64, and Log10(11.69/6.1078) ≈ 0.282 gives a dew point of 237.3·0.282/(7.5−0.282) ≈ 9.3
        /// °C.
        /// </summary>
        public static void CalculateAbsHumidityAndDewPoint(double temp, TemperatureUnit units, double humidityRelative, out double absHumidity, out double dewPoint)
        {
            var tempInCelsius = units == TemperatureUnit.Celsius ? temp : FahrenheitToCelsius(temp);
            var vapor = CalculateVaporPressure(tempInCelsius, humidityRelative);
            absHumidity = CalculateAbsHumidity(tempInCelsius, vapor);
                
            var vLin = Math.Log10(vapor / 6.1078);

            // The coefficient pair is picked by the air temperature, not by the dew point, the
            // same test CalculateVaporPressure uses.
            if (tempInCelsius < 0.0)
               dewPoint = TempSmallerZeroWaterB * vLin / (TempSmallerZeroWaterA - vLin);
            else
               dewPoint = TempLargerEqualZeroB * vLin / (TempLargerEqualZeroA - vLin);

            // The dew point is given in the unit of the temperature.
            dewPoint = ConvertTemperature(dewPoint, TemperatureUnit.Celsius, units);
        }

        private static double CalculateAbsHumidity(double tempInCelsius, double vapor)
        {
            return 100000.0 * MolecularWeightWaterVapor / UniversalGasConstant * (vapor / (tempInCelsius - TempAbsoluteZero));
        }

        private static double CalculateVaporPressure(double tempInCelsius, double humidityRelative)
        {
            double vLin;

            if (tempInCelsius < 0.0)
                vLin = (TempSmallerZeroWaterA * tempInCelsius) / (TempSmallerZeroWaterB + tempInCelsius);
            else
                vLin = (TempLargerEqualZeroA * tempInCelsius) / (TempLargerEqualZeroB + tempInCelsius);
            
            // At 0 °C the exponent is 0, so 6.1078 hPa is the pressure at 100 % there; at 20 °C
            // the exponent is 150/257.3 ≈ 0.583, giving about 23.38 hPa before scaling by the
            // relative humidity.
            var vapor = 6.1078 * Math.Pow(10.0, vLin); // hPa

            vapor = (humidityRelative / 100.0) * vapor; // hPa

            return vapor;
        }
    }
}
