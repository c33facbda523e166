/*
 * Records that describe a planned config apply: each file write holds its path, whether the file
 * was absent, its baseline and expected hashes and the new bytes, grouped into one request per
 * entry.
 */
using System;
using System.Collections.Generic;
using PelteRex.Core.Config;
using PelteRex.Core.Media;

namespace PelteRex.Core.Transactions;

public sealed record PlannedFileWrite(string Path,bool OriginallyAbsent,string BaselineSha256,byte[] NewContent,string ExpectedNewSha256,string Scope="User");

public sealed record ConfigApplyRequest(string EntryId,string AdapterId,IReadOnlyList<PlannedFileWrite> Writes,MediaIdentityResult MediaIdentity,bool ContainsSecret,string ChineseSummary,IConfigOutputValidator? Validator=null,Func<MediaIdentityResult>? IdentityRecheck=null);
