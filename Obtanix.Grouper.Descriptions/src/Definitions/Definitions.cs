/*
 * Maps a discharge date to the name of an embedded Code.csv resource, with one resource per yearly
 * period starting on 1 April. Resolve compares the date against each period's start date in
 * ascending order and returns the earliest period whose successor starts after the date.
 * AvailableDefinitions lists all five resource names, from oldest to newest.
 */
using System;
using System.Collections.Generic;

namespace Obtanix.Grouper.Descriptions.Definitions
{
    public static class Definitions
    {
        public static string P_1920 = "Obtanix.Grouper.Descriptions.Definitions.P1920.Code.csv";
        public static DateTime P_1920_DATE = new DateTime(2019, 4, 1);
        public static string P_2021 = "Obtanix.Grouper.Descriptions.Definitions.P2021.Code.csv";
        public static DateTime P_2021_DATE = new DateTime(2020, 4, 1);
        public static string P_2122 = "Obtanix.Grouper.Descriptions.Definitions.P2122.Code.csv";
        public static DateTime P_2122_DATE = new DateTime(2021, 4, 1);
        public static string P_2223 = "Obtanix.Grouper.Descriptions.Definitions.P2223.Code.csv";
        public static DateTime P_2223_DATE = new DateTime(2022, 4, 1);
        public static string P_2324 = "Obtanix.Grouper.Descriptions.Definitions.P2324.Code.csv";
        public static DateTime P_2324_DATE = new DateTime(2023, 4, 1);

        /// <summary>
        /// Must be changed together with Resolve and AvailableDefinitions when a new year is added.
        /// </summary>
        public static string LATEST = P_2324;   //The latest if none are specified.

        /// <summary>
        /// A new list is built on each call, so a caller that edits the result does not change what
        /// later callers receive.
        /// </summary>
        public static IList<string> AvailableDefinitions()
        {
            return new List<string>()
            {
                P_1920,
                P_2021,
                P_2122,
                P_2223,
                P_2324,
            };
        }

        /// <summary>
        /// Dates before 1 April 2020 resolve to P_1920, including dates before that period's own
        /// start. Dates on or after 1 April 2023 resolve to P_2324. For example, 15 March 2021 is
        /// not before P_2021_DATE but is before P_2122_DATE (1 April 2021), so the result is
        /// P_2021.
        /// </summary>
        public static string Resolve(DateTime dischargeDate)
        {
            if (dischargeDate < P_2021_DATE)
            {
                return P_1920;
            }

            if (dischargeDate < P_2122_DATE)
            {
                return P_2021;
            }

            if (dischargeDate < P_2223_DATE)
            {
                return P_2122;
            }

            if (dischargeDate < P_2324_DATE)
            {
                return P_2223;
            }

            return P_2324;
        }
    }
}
