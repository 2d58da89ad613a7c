/*
 * Bundles what a delivered text needs in order to be offered for dictionary learning. Identity,
 * account binding, original text and target proof are readable only inside the assembly, and
 * instances can only be built there. A sink may accept or decline each offered admission.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed class TextDeliveryLearningAdmission
{
  internal TextDeliveryLearningAdmission(
    TextDeliveryIdentity identity,
    AuthenticationAccountBinding accountBinding,
    string originalText,
    Guid targetProof,
    DictionaryLearningDeliveryEvidence? evidence = null,
    DictionaryLearningSource source = DictionaryLearningSource.Unknown)
  {
    Identity = identity;
    // A null account binding or null original text throws, while the identity and the Guid proof
    // are not checked.
    AccountBinding = accountBinding
      ?? throw new ArgumentNullException(nameof(accountBinding));
    OriginalText = originalText
      ?? throw new ArgumentNullException(nameof(originalText));
    TargetProof = targetProof;
    Evidence = evidence;
    Source = source;
  }

  internal AuthenticationAccountBinding AccountBinding { get; }
  internal TextDeliveryIdentity Identity { get; }
  internal string OriginalText { get; }
  internal Guid TargetProof { get; }
  public DictionaryLearningDeliveryEvidence? Evidence { get; }
  public DictionaryLearningSource Source { get; }
  public string? VoiceSessionId { get; init; }
}

public interface ITextDeliveryLearningAdmissionSink
{
  bool TryOffer(TextDeliveryLearningAdmission admission);

  void OnDeliveryStarting(TextDeliveryIdentity identity)
  {
  }
}
