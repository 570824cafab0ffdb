/*
 * Value sets of BDN events: graphic format, inline effect kind, colour mode, anchor and fade type,
 * the last two empty.
 */
namespace Muxer.BDN {

    public enum BDNEventGraphicType {
        PNG,
    }

    public enum BDNEventInlineEffectColorFactorColorMode {
        RGB,
    }

    public enum BDNEventInlineEffectType {
        Fade,
        Position,
        Color,
        Crop,
    }

    public enum BDNEventInlineEffectAnchor {
    }

    public enum BDNEffectFadeFadeType {
    }
}
