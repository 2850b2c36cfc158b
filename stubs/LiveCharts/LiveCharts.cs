/*
 * Stand-in for the LiveCharts v0 core (namespaces LiveCharts, LiveCharts.Configurations,
 * LiveCharts.Defaults, LiveCharts.Events, LiveCharts.Definitions.Series), which is not served.
 * It holds only the members the GallaVia code calls: value and series collections keep what they
 * are given, and mappers keep the functions they are handed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LiveCharts.Configurations;
using LiveCharts.Definitions.Series;

namespace LiveCharts
{
    /// <summary>The values a series draws.</summary>
    public interface IChartValues : IList
    {
    }

    /// <summary>An observable list of values; changes to it notify the series bound to it.</summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public ChartValues()
        {
        }

        public ChartValues(IEnumerable<T> vValues) : base(vValues)
        {
        }
    }

    /// <summary>The series of a chart, in draw order.</summary>
    public class SeriesCollection : ObservableCollection<ISeriesView>
    {
    }

    /// <summary>A point of a series as handed to hover events and label functions.</summary>
    public class ChartPoint
    {
        public object Instance { get; set; }
        public double Y { get; set; }
    }

    public enum LegendLocation
    {
        None,
        Top
    }

    public enum TooltipSelectionMode
    {
        OnlySender
    }

    /// <summary>Global registration of the mapper that turns a value type into X/Y.</summary>
    public static class Charting
    {
        private static readonly Dictionary<Type, object> mappers = new Dictionary<Type, object>();

        public static void For<T>(CartesianMapper<T> vConfig)
        {
            lock (mappers)
                mappers[typeof(T)] = vConfig;
        }
    }
}

namespace LiveCharts.Configurations
{
    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>() => new CartesianMapper<T>();
    }

    /// <summary>Holds the functions that read X and Y from a value.</summary>
    public class CartesianMapper<T>
    {
        private Func<T, double> xFunc;
        private Func<T, double> yFunc;

        public CartesianMapper<T> X(Func<T, double> vFunc)
        {
            xFunc = vFunc;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> vFunc)
        {
            yFunc = vFunc;
            return this;
        }
    }
}

namespace LiveCharts.Defaults
{
    public class ObservablePoint
    {
        public ObservablePoint(double vX, double vY)
        {
            X = vX;
            Y = vY;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace LiveCharts.Events
{
    public delegate void DataHoverHandler(object sender, ChartPoint chartPoint);
}

namespace LiveCharts.Definitions.Series
{
    /// <summary>What a series collection holds.</summary>
    public interface ISeriesView
    {
        string Title { get; set; }
        IChartValues Values { get; set; }
    }
}
