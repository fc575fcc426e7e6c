/*
 * Immutable record of one time-entry change made during a ConnectWise sync, pairing the
 * ConnectWise user with the local user and keeping the duration before and after, plus any
 * exception text.
 */
using Oblatix.CyveTor.Shared.Time; // TimeSpanSeconds

namespace CyveTor.Server.Plugins.ConnectWisePSA.SynReports;

public record ConnectWiseSyncReportItem(
    string                                    ConnectWiseUsername,
    CyveTorUser                             CyveTorUser,
    string                                    ChargeToType,
    long?                                     TaskId,
    string                                    Tag,
    DateOnly                                  Date,
    TimeSpanSeconds?                          OldDuration,
    TimeSpanSeconds?                          NewDuration,
    string                                    Exception,
    DateTime                                  SyncUtcTime);
