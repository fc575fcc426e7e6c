/*
 * Holds one activity's interval, the date it counts toward, and whether it was productive.
 */
using System;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public record ProductivityActivity(ProductivityType ProductivityType, DateOnly Date,
    TimeOnlyInterval Interval);
