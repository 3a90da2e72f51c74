using System;
using System.Collections.Generic;

namespace ElriTra.Share;

/// <summary>
/// A text edit as the build-a-target-document builder: start at position 0 covering the whole
/// document, then Retain / Insert / Delete components in order. This is the
/// operational-transformation model — one class does construction, application, inversion,
/// composition and transformation, so they can never disagree.
/// </summary>
/// <remarks>
/// The component values are raw ints and strings, so they are exposed that way.
/// </remarks>
public sealed class TextOperation
{
    /// <summary>Edits beyond this many components are refused at the wire boundary.</summary>
    public const int MaxComponents = 50_000;

    /// <summary>
    /// Adjacent components of the same kind are always merged and an insert always comes before a
    /// delete at the same spot. For example "ab" + "c" becomes "abc", and -2, -3 become -5.
    /// </summary>
    private readonly List<object> ops = new List<object>(); // ints (retain > 0, delete < 0) and strings (insert)

    /// <summary>The document length this operation expects. Public (with
    /// <see cref="TargetLength"/>) so a host can check an operation's length envelope against
    /// the document it is about to apply to without re-walking the components.</summary>
    public int BaseLength { get; private set; }
    /// <summary>The document length after the operation.</summary>
    public int TargetLength { get; private set; }

    /// <summary>The raw components: positive ints retain, negative ints delete, strings insert.</summary>
    public IReadOnlyList<object?> Components => ops;

    /// <summary>A resource estimate: one unit per component, plus the characters of each
    /// insert.</summary>
    public int Weight
    {
        get
        {
            long weight = ops.Count;
            foreach (var op in ops)
                if (op is string s) weight += s.Length;
            // The sum is kept in a long and clamped, so a huge insert cannot overflow the weight
            // into a negative number.
            return (int)Math.Min(int.MaxValue, weight);
        }
    }

    // --- component construction -------------------------------------------------------------

    /// <summary>Ops are stored as boxed values, so the int/string discrimination is by
    /// patterns. Every component read goes through these.</summary>
    private static bool IsRetain(object? op) => op is int count && count > 0;
    /// <summary>
    /// Zero is never stored: Retain and Delete return early on 0, so every int component is either
    /// a retain or a delete.
    /// </summary>
    private static bool IsDelete(object? op) => op is int count && count < 0;
    private static bool IsInsert(object? op) => op is string;

    public TextOperation Retain(int n)
    {
        if (n < 0) throw new ArgumentOutOfRangeException(nameof(n));
        if (n == 0) return this;
        // Checked arithmetic throws OverflowException instead of letting a huge retain wrap the
        // lengths around to negative values.
        BaseLength = checked(BaseLength + n);
        TargetLength = checked(TargetLength + n);
        if (ops.Count > 0 && IsRetain(ops[ops.Count - 1]))
            ops[ops.Count - 1] = (int)ops[ops.Count - 1] + n; // merge with the previous retain
        else
            ops.Add(n);
        return this;
    }

    /// <summary>Inserts must precede any delete at the same position: they are placed before a
    /// trailing delete so the components stay in canonical order.</summary>
    public TextOperation Insert(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        if (text.Length == 0) return this;
        TargetLength = checked(TargetLength + text.Length);
        int last = ops.Count - 1;
        if (last >= 0 && IsInsert(ops[last]))
            ops[last] = (string)ops[last] + text;
        else if (last >= 0 && IsDelete(ops[last]))
        {
            // Canonical order: the insert goes BEFORE a trailing delete.
            if (last >= 1 && IsInsert(ops[last - 1]))
                ops[last - 1] = (string)ops[last - 1] + text;
            else
            {
                // The delete moves one slot to the right and the insert takes its old slot, giving
                // [..., "text", -n].
                ops.Add(ops[last]);
                ops[last] = text;
            }
        }
        else
            ops.Add(text);
        return this;
    }

    public TextOperation Delete(int n)
    {
        // The count is normalized to positive here and stored negative below, so Delete(3) and
        // Delete(-3) both add -3.
        if (n < 0) n = -n; // tolerate a signed count
        if (n == 0) return this;
        BaseLength = checked(BaseLength + n);
        if (ops.Count > 0 && IsDelete(ops[ops.Count - 1]))
            ops[ops.Count - 1] = (int)ops[ops.Count - 1] - n;
        else
            ops.Add(-n);
        return this;
    }

    /// <summary>True for an operation that leaves the text unchanged (zero or one retain).</summary>
    public bool IsNoop => ops.Count == 0 || (ops.Count == 1 && IsRetain(ops[0]));

    /// <summary>A single replacement: retain up to the offset, delete the removed span, insert
    /// the new text, and retain the rest of the document.</summary>
    public static TextOperation Replace(int documentLength, int offset, int removed, string inserted) =>
        new TextOperation().Retain(offset).Delete(removed).Insert(inserted ?? "").Retain(documentLength - offset - removed);

    /// <summary>Builds an operation from decoded wire components, validating every count.</summary>
    public static TextOperation FromComponents(IEnumerable<object?> components)
    {
        var operation = new TextOperation();
        System.Text.StringBuilder? inserted = null;
        long deleted = 0;
        int count = 0;
        foreach (var raw in components)
        {
            // The cap counts components as they are read, so an oversized list is refused before
            // it is fully walked.
            if (++count > MaxComponents) throw new FormatException("Too many operation components.");
            if (raw is string text)
            {
                (inserted ??= new System.Text.StringBuilder()).Append(text);
                continue;
            }
            // Decoded numbers can arrive as int or long. Anything else, including null, is a
            // format error.
            long n = raw is int i ? i : raw is long l ? l : throw new FormatException("Invalid operation component.");
            // The bounds are symmetric: -int.MaxValue is the lowest allowed, because negating
            // int.MinValue would overflow.
            if (n == 0 || n > int.MaxValue || n < -int.MaxValue)
                throw new FormatException("Invalid operation component.");
            if (n < 0)
            {
                deleted += -n;
                // Consecutive deletes are summed in a long and refused once the total cannot fit
                // an int.
                if (deleted > int.MaxValue) throw new FormatException("Invalid operation component.");
            }
            else
            {
                // Inserts and deletes are buffered up to the next retain and written insert first.
                // That keeps the canonical order even if the wire sends a delete before an insert.
                Flush(operation, ref inserted, ref deleted);
                operation.Retain((int)n);
            }
        }
        Flush(operation, ref inserted, ref deleted);
        return operation;
    }

    /// <summary>Writes out the pending insert, then the pending delete.</summary>
    private static void Flush(TextOperation operation, ref System.Text.StringBuilder? inserted, ref long deleted)
    {
        if (inserted is not null)
        {
            operation.Insert(inserted.ToString());
            inserted = null;
        }
        if (deleted > 0)
        {
            operation.Delete((int)deleted);
            deleted = 0;
        }
    }

    // --- application ------------------------------------------------------------------------

    /// <summary>Applies this operation to a string; the string's length must equal BaseLength.</summary>
    public string Apply(string text)
    {
        if (text.Length != BaseLength)
            throw new InvalidOperationException("The operation's base length does not match the text.");
        var builder = new System.Text.StringBuilder(TargetLength);
        int offset = 0;
        foreach (var op in ops)
        {
            if (IsRetain(op))
            {
                // A retain copies the next stretch of the source text; a delete only advances the
                // source offset.
                builder.Append(text, offset, (int)op);
                offset += (int)op;
            }
            else if (IsInsert(op))
            {
                builder.Append((string)op);
            }
            else
            {
                // op is negative here, so subtracting it moves the offset forward past the deleted
                // span.
                offset -= (int)op; // delete
            }
        }
        return builder.ToString();
    }

    /// <summary>Applies this operation to a mutable <see cref="System.Text.StringBuilder"/> in place.</summary>
    public void ApplyTo(System.Text.StringBuilder text)
    {
        if (text.Length != BaseLength)
            throw new InvalidOperationException("The operation's base length does not match the text.");
        int at = 0;
        foreach (var op in ops)
        {
            if (IsRetain(op))
            {
                // Positions are in the text as edited so far, so an insert advances past its own
                // characters and a delete leaves `at` unchanged.
                at += (int)op;
            }
            else if (IsInsert(op))
            {
                text.Insert(at, (string)op);
                at += ((string)op).Length;
            }
            else
            {
                text.Remove(at, -(int)op); // delete is stored as a negative count
            }
        }
    }

    /// <summary>The operation that undoes this one, given the text it applied to (needed to
    /// restore what a Delete removed).</summary>
    public TextOperation Invert(string text)
    {
        var inverted = new TextOperation();
        int offset = 0;
        foreach (var op in ops)
        {
            if (IsRetain(op))
            {
                // Retain stays retain, an insert becomes a delete of its length, and a delete
                // becomes an insert of the text it removed. For example, over "hello", [1, -3, 1]
                // inverts to [1, "ell", 1].
                inverted.Retain((int)op);
                offset += (int)op;
            }
            else if (IsInsert(op))
            {
                inverted.Delete(((string)op).Length);
            }
            else
            {
                // Only deletes need the original text; the offset tracks the position in it.
                inverted.Insert(text.Substring(offset, -(int)op));
                offset -= (int)op;
            }
        }
        return inverted;
    }

    // --- composition ------------------------------------------------------------------------

    /// <summary>a∘b in one operation; throws if they don't connect (first.TargetLength must
    /// equal second.BaseLength).</summary>
    public static TextOperation Compose(TextOperation first, TextOperation second)
    {
        if (first.TargetLength != second.BaseLength)
            throw new InvalidOperationException("The second operation must start where the first one ends.");
        var composed = new TextOperation();
        var a = first.ops;
        var b = second.ops;
        int i = 0, j = 0;
        object? current = i < a.Count ? a[i++] : null;
        object? next = j < b.Count ? b[j++] : null;
        while (current is not null || next is not null)
        {
            // Deletes from the first operation and inserts from the second touch no text shared
            // between the two, so they are emitted at once before any pairing.
            if (IsDelete(current))
            {
                composed.Delete((int)current);
                current = i < a.Count ? a[i++] : null;
                continue;
            }
            if (IsInsert(next))
            {
                composed.Insert((string)next);
                next = j < b.Count ? b[j++] : null;
                continue;
            }
            if (current is null || next is null)
                throw new InvalidOperationException("Cannot compose operations of different lengths.");
            if (IsRetain(current) && IsRetain(next))
            {
                int r = (int)current, s = (int)next;
                if (r > s) { composed.Retain(s); current = r - s; next = j < b.Count ? b[j++] : null; }
                else if (r == s) { composed.Retain(r); current = i < a.Count ? a[i++] : null; next = j < b.Count ? b[j++] : null; }
                else { composed.Retain(r); next = s - r; current = i < a.Count ? a[i++] : null; }
            }
            else if (IsInsert(current) && IsDelete(next))
            {
                string text = (string)current;
                int s = -(int)next;
                // Text that the first operation inserts and the second deletes never appears in
                // the result. Only the leftover part of the longer side is carried forward.
                if (text.Length > s) { current = text.Substring(s); next = j < b.Count ? b[j++] : null; }
                else if (text.Length == s) { current = i < a.Count ? a[i++] : null; next = j < b.Count ? b[j++] : null; }
                else { next = -(s - text.Length); current = i < a.Count ? a[i++] : null; }
            }
            else if (IsInsert(current) && IsRetain(next))
            {
                string text = (string)current;
                int s = (int)next;
                // For example, an insert "abc" against a retain of 2 emits "ab" and keeps "c"
                // pending for the next component of the second operation.
                if (text.Length > s) { composed.Insert(text.Substring(0, s)); current = text.Substring(s); next = j < b.Count ? b[j++] : null; }
                else if (text.Length == s) { composed.Insert(text); current = i < a.Count ? a[i++] : null; next = j < b.Count ? b[j++] : null; }
                else { composed.Insert(text); next = s - text.Length; current = i < a.Count ? a[i++] : null; }
            }
            else if (IsRetain(current) && IsDelete(next))
            {
                int r = (int)current, s = -(int)next;
                // A retain of 5 against a delete of 2 deletes 2 and keeps retain 3 pending.
                if (r > s) { composed.Delete(s); current = r - s; next = j < b.Count ? b[j++] : null; }
                else if (r == s) { composed.Delete(s); current = i < a.Count ? a[i++] : null; next = j < b.Count ? b[j++] : null; }
                else { composed.Delete(r); next = -(s - r); current = i < a.Count ? a[i++] : null; }
            }
            else
            {
                // The remaining pairing, a retain against an insert, is handled above, so this
                // branch only sees components that cannot meet.
                throw new InvalidOperationException("Cannot compose these operations.");
            }
        }
        return composed;
    }

    // --- transformation ---------------------------------------------------------------------

    /// <summary>Splits two concurrent operations (over the same base) into a∘b' == b∘a'. This is
    /// THE convergence primitive: every client that receives operations in the same order ends
    /// up with identical text.</summary>
    public static void Transform(TextOperation a, TextOperation b, out TextOperation aPrime, out TextOperation bPrime)
    {
        if (a.BaseLength != b.BaseLength) throw new InvalidOperationException("Both operations must apply to the same text.");
        aPrime = new TextOperation();
        bPrime = new TextOperation();
        var ao = a.ops;
        var bo = b.ops;
        int i = 0, j = 0;
        object? current = i < ao.Count ? ao[i++] : null;
        object? next = j < bo.Count ? bo[j++] : null;
        while (current is not null || next is not null)
        {
            // When both operations insert at the same position, a's insert is handled first, so
            // a's text ends up before b's. This tie-break is what makes every site order the two
            // inserts the same way.
            if (IsInsert(current))
            {
                aPrime.Insert((string)current);
                bPrime.Retain(((string)current).Length);
                current = i < ao.Count ? ao[i++] : null;
                continue;
            }
            if (IsInsert(next))
            {
                aPrime.Retain(((string)next).Length);
                bPrime.Insert((string)next);
                next = j < bo.Count ? bo[j++] : null;
                continue;
            }
            if (current is null || next is null)
                throw new InvalidOperationException("Cannot transform operations of different lengths.");
            // Inserts were consumed above, so both components are nonzero ints here.
            int c = (int)current, s = (int)next;
            int take; // how much of this chunk to emit now
            if (c > 0 && s > 0)
            {
                if (c > s) { take = s; current = c - s; next = j < bo.Count ? bo[j++] : null; }
                else if (c == s) { take = s; current = i < ao.Count ? ao[i++] : null; next = j < bo.Count ? bo[j++] : null; }
                else { take = c; next = s - c; current = i < ao.Count ? ao[i++] : null; }
                aPrime.Retain(take);
                bPrime.Retain(take);
            }
            else if (c < 0 && s < 0)
            {
                // Both delete the same text: it must not be deleted twice.
                if (-c > -s) { current = c - s; next = j < bo.Count ? bo[j++] : null; }
                else if (c == s) { current = i < ao.Count ? ao[i++] : null; next = j < bo.Count ? bo[j++] : null; }
                else { next = s - c; current = i < ao.Count ? ao[i++] : null; }
            }
            else if (c < 0 && s > 0)
            {
                // This op deletes text the other retains: still a delete here, a retain there.
                if (-c > s) { take = s; current = c + s; next = j < bo.Count ? bo[j++] : null; }
                else if (-c == s) { take = s; current = i < ao.Count ? ao[i++] : null; next = j < bo.Count ? bo[j++] : null; }
                else { take = -c; next = s + c; current = i < ao.Count ? ao[i++] : null; }
                // bPrime gets nothing here: b never sees this text, because a' removes it.
                aPrime.Delete(take);
            }
            else
            {
                // c > 0 && s < 0: the other side deletes what we retain, so the delete carries
                // over to the other half and our retain is dropped.
                if (c > -s) { take = -s; current = c + s; next = j < bo.Count ? bo[j++] : null; }
                else if (c == -s) { take = c; current = i < ao.Count ? ao[i++] : null; next = j < bo.Count ? bo[j++] : null; }
                else { take = c; next = s + c; current = i < ao.Count ? ao[i++] : null; }
                // aPrime gets nothing here, because that text no longer exists after b.
                bPrime.Delete(take);
            }
        }
    }

    /// <summary>Where a character position lands after this operation (retain maps to
    /// itself; a caret inside deleted text collapses to the deletion's start).</summary>
    public int TransformIndex(int index)
    {
        // n counts the original characters still to pass before reaching the index; o is the
        // mapped position.
        int n = index;
        int o = index;
        foreach (var op in ops)
        {
            if (IsRetain(op)) { n -= (int)op; }
            else if (IsInsert(op)) { o += ((string)op).Length; }
            else { o -= Math.Min(n, -(int)op); n += (int)op; }
            // The loop stops once the index has been passed, so later inserts do not shift it. An
            // insert exactly at the index still shifts it, because n is 0 there, not negative.
            if (n < 0) break;
        }
        return o;
    }
}
