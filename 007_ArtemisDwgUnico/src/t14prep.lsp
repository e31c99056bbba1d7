; t14prep.lsp - prepara uma prancha para o DWG unico (accoreconsole, um desenho por vez).
; JuncaoAccore define antes de chamar: *t14ver* (versao do SAVEAS), *t14forca*, *t14dump* (T: lista
; os estados desta prancha para as seguintes), *t14camadas* ("renomear": entrada com definicao diferente
; da de uma prancha anterior ganha o sufixo da prancha).
; (t14:prep nome saida posterior xBase yBase anteriores sufixo)
;   - embute as xrefs;
;   - numa prancha posterior, leva o model para que comece em xBase e alinhe o fundo em yBase
;     (os viewports das folhas passam a olhar o mesmo conteudo);
;   - renomeia estilos, tipos de linha e blocos que colidem com as pranchas anteriores;
;   - da a cada folha o nome da prancha e grava em saida.
; Responde em linhas T14|... que JuncaoAccore le do stdout.

(defun t14:msg (s) (princ (strcat "\nT14|" s)) (princ))

(defun *error* (m) (t14:msg (strcat "ERRO " m)) (princ))

(defun t14:num (x) (rtos x 2 8))

(defun t14:ext ()
  (command "_.ZOOM" "_E")
  (list (getvar "EXTMIN") (getvar "EXTMAX")))

; estado de uma entrada de tabela: o que a distingue de outra de mesmo nome
(defun t14:estado (tipo d)
  (cond
    ((= tipo "STYLE") (strcat (cdr (assoc 3 d)) "|" (t14:num (cdr (assoc 40 d))) "|" (t14:num (cdr (assoc 41 d)))))
    ((= tipo "LTYPE") (strcat (cdr (assoc 3 d)) "|" (t14:num (cdr (assoc 40 d)))))
    ((= tipo "DIMSTYLE") (strcat (t14:num (cdr (assoc 40 d))) "|" (t14:num (cdr (assoc 140 d))) "|" (t14:num (cdr (assoc 41 d)))))
    ((= tipo "BLOCK") (t14:bloco (cdr (assoc 2 d))))))

(defun t14:bloco (nome / e n)
  (setq e (cdr (assoc -2 (tblsearch "BLOCK" nome))) n 0)
  (while e (setq n (1+ n) e (entnext e)))
  (strcat (itoa n) "|" (vl-princ-to-string (cdr (assoc 10 (tblsearch "BLOCK" nome))))))

(defun t14:lerAnteriores (arq / f l r)
  (setq r '())
  (if (setq f (open arq "r"))
    (progn
      (while (setq l (read-line f)) (setq r (cons l r)))
      (close f)))
  r)

(defun t14:estados (anteriores sufixo / tipo d nome chave est linha novo)
  (foreach tipo '("STYLE" "LTYPE" "DIMSTYLE" "BLOCK")
    (setq d (tblnext tipo T))
    (while d
      (setq nome (cdr (assoc 2 d)))
      (if (and (/= (substr nome 1 1) "*") (not (member (strcase nome) '("STANDARD" "CONTINUOUS" "BYLAYER" "BYBLOCK")))
               (not (and (= tipo "BLOCK") (assoc 1 d) (/= (cdr (assoc 1 d)) ""))))
        (progn
          (setq chave (strcat tipo "|" (strcase nome)) est (t14:estado tipo d))
          (setq linha (vl-some '(lambda (a) (if (= (strcase (substr a 1 (1+ (strlen chave)))) (strcat chave "|")) a)) anteriores))
          (if (and linha (/= (substr linha (+ 2 (strlen chave))) est) (= *t14camadas* "renomear"))
            (progn
              (setq novo (strcat nome sufixo))
              (command "_.-RENAME" (cond ((= tipo "STYLE") "_Style") ((= tipo "LTYPE") "_Ltype") ((= tipo "DIMSTYLE") "_Dimstyle") (T "_Block")) nome novo)
              (t14:msg (strcat "RENOMEADO " tipo " " nome " -> " novo)))
            (if *t14dump* (t14:msg (strcat "S|" tipo "|" nome "|" est))))))
      (setq d (tblnext tipo)))))

(defun t14:camadas (/ d cor)
  (setq d (tblnext "LAYER" T))
  (while d
    (setq cor (cdr (assoc 420 d)))
    (t14:msg (strcat "L|" (cdr (assoc 2 d)) "|" (itoa (abs (cdr (assoc 62 d)))) "|" (if cor (itoa cor) "")
                     "|" (cdr (assoc 6 d)) "|" (itoa (cdr (assoc 370 d)))))
    (setq d (tblnext "LAYER"))))

; desloca o alvo de cada viewport de folha pelo mesmo vetor do model
(defun t14:viewports (dx dy / ss i e)
  (if (setq ss (ssget "_X" '((0 . "VIEWPORT"))))
    (repeat (setq i (sslength ss))
      (setq e (entget (ssname ss (setq i (1- i)))))
      (if (/= (cdr (assoc 69 e)) 1)
        (entmod (subst (cons 17 (mapcar '+ (cdr (assoc 17 e)) (list dx dy 0))) (assoc 17 e) e))))))

(defun t14:folhas (nome / lista n)
  (setq lista (vl-remove "Model" (layoutlist)) n 0)
  (foreach l lista
    (setq n (1+ n))
    (command "_.-LAYOUT" "_Rename" l (if (= (length lista) 1) nome (strcat nome " " (itoa n))))
    (t14:msg (strcat "FOLHA|" (if (= (length lista) 1) nome (strcat nome " " (itoa n)))))))

(defun t14:prep (nome saida posterior xBase yBase anteriores sufixo / ext w h dx dy ss)
  (setvar "CMDECHO" 0)
  (setvar "CTAB" "Model")
  (command "_.-XREF" "_Bind" "*")
  (setq ext (t14:ext)
        w (- (car (cadr ext)) (car (car ext)))
        h (- (cadr (cadr ext)) (cadr (car ext))))
  (if posterior
    (progn
      (setq dx (- xBase (car (car ext))) dy (- yBase (cadr (car ext))))
      (if (setq ss (ssget "_X" '((410 . "Model"))))
        (command "_.MOVE" ss "" "0,0,0" (strcat (t14:num dx) "," (t14:num dy) ",0")))
      (t14:viewports dx dy)
      (setq ext (t14:ext))))
  (t14:estados (t14:lerAnteriores anteriores) sufixo)
  (t14:camadas)
  (t14:folhas nome)
  (t14:msg (strcat "PREPOK W=" (t14:num w) " H=" (t14:num h) " XMAXFINAL=" (t14:num (car (cadr ext)))
                   " YMINFINAL=" (t14:num (cadr (car ext))) " INSUNITS=" (itoa (getvar "INSUNITS"))))
  (command "_.SAVEAS" *t14ver* saida)
  (t14:msg "FIM prep")
  (princ))
